/*
 * Checks that the tray icon's context menu items and its double click raise the static events
 * SysTrayApp exposes. Handlers are attached before the tray is built and removed in finally,
 * because static events would otherwise keep them beyond this test. Protected and private members
 * are reached by reflection so that user actions can be simulated.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using NorleTec;
using Xunit;

namespace UnpackMonitor.Tests
{
    /// <summary>
    /// Shares a collection with the server tests, so xunit runs them one after the other; this test
    /// changes the process-wide current directory.
    /// </summary>
    [Collection("CurrentDirectory")]
    public class SysTrayAppTests
    {
        [Fact]
        public void MenuItemsAndDoubleClickReachTheirSubscribers()
        {
            // The tray reads UnpackMonitor.ico from the current directory, as the program keeps it.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            List<string> raised = new List<string>();
            SysTrayApp.SysTrayDoubleClick open = () => raised.Add("open");
            SysTrayApp.SysTrayDoubleClick stop = () => raised.Add("stop");
            SysTrayApp.SysTrayDoubleClick start = () => raised.Add("start");
            SysTrayApp.Exit exit = () => raised.Add("exit");
            SysTrayApp.TrayDoubleClick += open;
            SysTrayApp.PauseAllDirectories += stop;
            SysTrayApp.ResumeAllPausedDirectories += start;
            SysTrayApp.TrayExit += exit;
            SysTrayApp tray = new SysTrayApp();
            try
            {
                tray.run("Unpack Monitor");
                // trayIcon is a private field read by name, so renaming it breaks this test.
                NotifyIcon icon = (NotifyIcon)Field(tray, "trayIcon");
                Menu.MenuItemCollection items = icon.ContextMenu.MenuItems;
                // The order matters, because the clicks below fire in it.
                Assert.Equal(new[] { "Stop all", "Start all", "Open", "Exit" }, new[] { items[0].Text, items[1].Text, items[2].Text, items[3].Text });
                foreach (MenuItem item in items)
                    item.PerformClick();
                // OnDoubleClick is protected, so it is invoked by reflection to raise DoubleClick
                // as a user would.
                typeof(NotifyIcon).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(icon, new object[] { EventArgs.Empty });

                // The four clicks give stop, start, open and exit; the last open comes from the
                // double click, which shares the Open event.
                Assert.Equal(new[] { "stop", "start", "open", "exit", "open" }, raised);
                tray.TrayClose();
            }
            finally
            {
                SysTrayApp.TrayDoubleClick -= open;
                SysTrayApp.PauseAllDirectories -= stop;
                SysTrayApp.ResumeAllPausedDirectories -= start;
                SysTrayApp.TrayExit -= exit;
            }
        }

        private static object Field(object owner, string name)
        {
            return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }
    }
}
