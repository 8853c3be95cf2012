/*
 * Puts an icon with a context menu in the notification area and turns its clicks into static
 * events for the rest of the program. Callers subscribe to the static events, create the form, and
 * call run to build the menu and show the icon, while the form itself stays hidden. Menu items and
 * icon double-clicks go to small handlers, each of which invokes its matching static delegate, so
 * every subscriber hears a click from any instance. TrayClose or TrayDispose later releases the
 * icon.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;

namespace NorleTec
{
	/// <summary>
	/// Hidden form that hosts the tray icon; its events are static, so subscribers attach to the
	/// type rather than to an instance.
	/// </summary>
	public class SysTrayApp : Form
	{
		/// <summary>
		/// Parameterless callback type shared by the double-click event and all the menu-command
		/// events.
		/// </summary>
		public delegate void SysTrayDoubleClick();
		
		public delegate void Exit();

		/// <summary>
		/// Backing fields for the static events below; null means no subscriber, and each field is
		/// replaced as a whole rather than changed in place.
		/// </summary>
		private static SysTrayDoubleClick mTrayDoubleClick;
		private static SysTrayDoubleClick mBackupAll;
		private static SysTrayDoubleClick mPauseAllDirectories;
		private static SysTrayDoubleClick mResumeAllPausedDirectories;
		private static Exit mTrayExit;

		/// <summary>
		/// Custom accessors that swap the delegate without a lock: Combine or Remove builds a new
		/// delegate, and CompareExchange stores it only if the field still holds the value that was
		/// read. If another thread changed the field in between, say from A to A+B while this
		/// thread built A+C, the exchange fails and the loop retries from A+B, giving A+B+C instead
		/// of losing B. The other four events repeat this pattern with their own fields.
		/// </summary>
		public static event SysTrayDoubleClick TrayDoubleClick
		{
			add
			{
				SysTrayDoubleClick initialValue;
				SysTrayDoubleClick newValue;
				do
				{
					initialValue = mTrayDoubleClick;
					newValue = (SysTrayDoubleClick) Delegate.Combine(initialValue, value);
				}
				while (initialValue != Interlocked.CompareExchange(ref mTrayDoubleClick, newValue, initialValue));
			}
			remove
			{
				SysTrayDoubleClick initialValue;
				SysTrayDoubleClick newValue;
				do
				{
					initialValue = mTrayDoubleClick;
					// Removing a handler that is not in the list leaves the delegate unchanged, so
					// the exchange succeeds and nothing changes.
					newValue = (SysTrayDoubleClick) Delegate.Remove(initialValue, value);
				}
				while (initialValue != Interlocked.CompareExchange(ref mTrayDoubleClick, newValue, initialValue));
			}
		}

		public static event SysTrayDoubleClick BackupAll
		{
			add
			{
				SysTrayDoubleClick initialValue;
				SysTrayDoubleClick newValue;
				do
				{
					initialValue = mBackupAll;
					newValue = (SysTrayDoubleClick) Delegate.Combine(initialValue, value);
				}
				while (initialValue != Interlocked.CompareExchange(ref mBackupAll, newValue, initialValue));
			}
			remove
			{
				SysTrayDoubleClick initialValue;
				SysTrayDoubleClick newValue;
				do
				{
					initialValue = mBackupAll;
					newValue = (SysTrayDoubleClick) Delegate.Remove(initialValue, value);
				}
				while (initialValue != Interlocked.CompareExchange(ref mBackupAll, newValue, initialValue));
			}
		}

		public static event SysTrayDoubleClick PauseAllDirectories
		{
			add
			{
				SysTrayDoubleClick initialValue;
				SysTrayDoubleClick newValue;
				do
				{
					initialValue = mPauseAllDirectories;
					newValue = (SysTrayDoubleClick) Delegate.Combine(initialValue, value);
				}
				while (initialValue != Interlocked.CompareExchange(ref mPauseAllDirectories, newValue, initialValue));
			}
			remove
			{
				SysTrayDoubleClick initialValue;
				SysTrayDoubleClick newValue;
				do
				{
					initialValue = mPauseAllDirectories;
					newValue = (SysTrayDoubleClick) Delegate.Remove(initialValue, value);
				}
				while (initialValue != Interlocked.CompareExchange(ref mPauseAllDirectories, newValue, initialValue));
			}
		}

		public static event SysTrayDoubleClick ResumeAllPausedDirectories
		{
			add
			{
				SysTrayDoubleClick initialValue;
				SysTrayDoubleClick newValue;
				do
				{
					initialValue = mResumeAllPausedDirectories;
					newValue = (SysTrayDoubleClick) Delegate.Combine(initialValue, value);
				}
				while (initialValue != Interlocked.CompareExchange(ref mResumeAllPausedDirectories, newValue, initialValue));
			}
			remove
			{
				SysTrayDoubleClick initialValue;
				SysTrayDoubleClick newValue;
				do
				{
					initialValue = mResumeAllPausedDirectories;
					newValue = (SysTrayDoubleClick) Delegate.Remove(initialValue, value);
				}
				while (initialValue != Interlocked.CompareExchange(ref mResumeAllPausedDirectories, newValue, initialValue));
			}
		}

		public static event Exit TrayExit
		{
			add
			{
				Exit initialValue;
				Exit newValue;
				do
				{
					initialValue = mTrayExit;
					newValue = (Exit) Delegate.Combine(initialValue, value);
				}
				while (initialValue != Interlocked.CompareExchange(ref mTrayExit, newValue, initialValue));
			}
			remove
			{
				Exit initialValue;
				Exit newValue;
				do
				{
					initialValue = mTrayExit;
					newValue = (Exit) Delegate.Remove(initialValue, value);
				}
				while (initialValue != Interlocked.CompareExchange(ref mTrayExit, newValue, initialValue));
			}
		}

		/// <summary>
		/// Both are set only by run; TrayClose and TrayDispose use them, so run must be called
		/// first.
		/// </summary>
		private NotifyIcon trayIcon;
		private ContextMenu trayMenu;

		/// <summary>
		/// Builds the menu and icon and shows them. Any exception, such as the icon file not being
		/// found, is passed on, so the caller knows that no tray icon is shown.
		/// </summary>
		public void run(String name)
		{
			try
			{
				
				// Items appear in the order they are added, and each one calls the handler that
				// invokes its matching static event.
				this.trayMenu = new ContextMenu();
				this.trayMenu.MenuItems.Add("Stop all", new System.EventHandler(this.onPauseAllDirectories));
				this.trayMenu.MenuItems.Add("Start all", new System.EventHandler(this.onResumeAllPausedDirectories));
				this.trayMenu.MenuItems.Add("Open", new System.EventHandler(this.onOpen));
				this.trayMenu.MenuItems.Add("Exit", new System.EventHandler(this.OnExit));

				this.trayIcon = new NotifyIcon();
				this.trayIcon.Text = name;
				// A relative path is resolved against the process's current directory, not against
				// the program's folder.
				this.trayIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(@"UnpackMonitor.ico");

				// Add menu to tray icon and show it.
				this.trayIcon.DoubleClick += new System.EventHandler(this.trayIcon_DoubleClick);
				// Visible is set last, so the icon appears only after its text, image, menu and
				// double-click handler are in place.
				this.trayIcon.ContextMenu = this.trayMenu;
				this.trayIcon.Visible = true;
				
			}
			catch (Exception)
			{
				throw;
			}
		}

		private void trayIcon_DoubleClick(Object sender, System.EventArgs e)
		{
			// With no subscriber, a double-click does nothing.
			if (mTrayDoubleClick != null)
			{
				mTrayDoubleClick();
			}
			
			trayIcon.DoubleClick -= new System.EventHandler(this.trayIcon_DoubleClick);
			trayIcon.DoubleClick += new System.EventHandler(this.trayIcon_DoubleClick);

		}
		
		/// <summary>
		/// Closes the hidden form, then disposes the menu and the icon, which removes the icon from
		/// the notification area.
		/// </summary>
		public void TrayClose()
		{
			base.Close();
			trayMenu.Dispose();
			trayIcon.Dispose();
		}

		/// <summary>
		/// "Open" runs the same subscribers as a double-click on the icon.
		/// </summary>
		protected void onOpen(Object sender, System.EventArgs e)
		{
			if (mTrayDoubleClick != null)
			{
				mTrayDoubleClick();
			}
		}

		protected void onBackupAll(Object sender, System.EventArgs e)
		{
			if (mBackupAll != null)
			{
				mBackupAll();
			}
		}

		protected void onPauseAllDirectories(Object sender, System.EventArgs e)
		{
			if (mPauseAllDirectories != null)
			{
				mPauseAllDirectories();
			}
		}
		protected void onResumeAllPausedDirectories(Object sender, System.EventArgs e)
		{
			if (mResumeAllPausedDirectories != null)
			{
				mResumeAllPausedDirectories();
			}
		}
		
		/// <summary>
		/// Hiding the form before base.OnLoad raises Load keeps its window and taskbar button from
		/// showing.
		/// </summary>
		protected override void OnLoad(EventArgs e)
		{
			Visible = false; // Hide form window.
			ShowInTaskbar = false; // Remove from taskbar.
			
			base.OnLoad(e);
		}
		
		/// <summary>
		/// Only raises TrayExit; closing the form and the icon is left to the subscribers, for
		/// example by calling TrayClose.
		/// </summary>
		private void OnExit(Object sender, EventArgs e)
		{
			if (mTrayExit != null)
			{
				mTrayExit();
			}
		}

		/// <summary>
		/// With isDisposing true, the icon is disposed before the form's own disposal.
		/// </summary>
		public void TrayDispose(bool isDisposing)
		{
			if (isDisposing )
			{
				trayIcon.Dispose();
			}
			base.Dispose( isDisposing );
		}

		public void NotifyUser()
		{
		}
		
	}
}
