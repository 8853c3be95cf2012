/*
 * Shows the program's StandardSettings and its StandardMonitorSettings as check boxes and text
 * boxes, and copies the edited values back when the window closes. Window_Loaded fills the
 * controls from StandardSettings and only then hooks Settings_Closing, which writes each control
 * back onto those same objects. So a window that never finished loading writes nothing. The media
 * types become one check box each, built at load and read back at close.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Configuration;

namespace UnpackMonitor.Windows
{
    /// <summary>
    /// Interaction logic for Settings.xaml: the program's settings, the options of new monitors
    /// and the media types that monitors move.
    /// </summary>
    public partial class Settings : Window
    {
        /// <summary>
        /// Must be set before the window loads, since Window_Loaded reads it at once;
        /// Settings_Closing writes the edits straight into this object, so its owner sees them
        /// after the window closes.
        /// </summary>
        public StandardSettings StandardSettings { get; set; }

        public Settings()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each control takes the setting of the same name; the port is shown as text so that it
        /// can be edited.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            StandardMonitorSettings monitorSettings = StandardSettings.StandardMonitorSettings;
            AutoInstallUpdate.IsChecked = StandardSettings.AutoInstallUpdate;
            NotifyOnUpdate.IsChecked = StandardSettings.NotifyOnUpdate;
            TrayStartupState.IsChecked = StandardSettings.TrayStartupState;
            UsePasswordFiles.IsChecked = StandardSettings.UsePasswordFiles;
            EnableWebservice.IsChecked = StandardSettings.EnableWebservice;
            WebservicePort.Text = StandardSettings.WebservicePort.ToString();
            StartUnpackingAutomatic.IsChecked = monitorSettings.StartUnpackingAutomatic;
            DeleteRarFromHarddisk.IsChecked = monitorSettings.DeleteRarFromHarddisk;
            PermanentDeleteFiles.IsChecked = monitorSettings.PermanentDeleteFiles;
            MoveToRecycleBin.IsChecked = monitorSettings.MoveToRecycleBin;
            CustomDeleteFiles.IsChecked = monitorSettings.CustomDeleteFiles;
            DeleteRarFileFromListAfterUnpacking.IsChecked = monitorSettings.DeleteRarFileFromListAfterUnpacking;
            MoveVideoFiles.IsChecked = monitorSettings.MoveVideoFiles;
            SizeLimit.IsChecked = monitorSettings.SizeLimit;
            UnpackSubFolders.IsChecked = monitorSettings.UnpackSubFolders;
            UseSubFolderScan.IsChecked = monitorSettings.UseSubFolderScan;
            UseSubTree.IsChecked = monitorSettings.UseSubTree;
            UseOverWrite.IsChecked = monitorSettings.UseOverWrite;
            UseLogging.IsChecked = monitorSettings.UseLogging;
            UseDeveloperLog.IsChecked = monitorSettings.UseDeveloperLog;
            StoreInformationInDb.IsChecked = monitorSettings.StoreInformationInDb;
            PasswordPath.Text = monitorSettings.PasswordPath;

            // A check box a media type; checked when the type is chosen.
            foreach (string mediaType in StandardSettings.mediaTypes)
                MediaTypesPanel.Children.Add(new CheckBox { Content = mediaType, IsChecked = StandardSettings.SelectedMediaTypes.Contains(mediaType), Margin = new Thickness(2) });

            // As in FolderItemViewWindow, the settings are copied back only once Loaded has run.
            Closing += Settings_Closing;
        }

        /// <summary>
        /// Copies every control back with no cancel path, so closing the window in any way keeps
        /// the edits.
        /// </summary>
        private void Settings_Closing(object sender, CancelEventArgs e)
        {
            StandardMonitorSettings monitorSettings = StandardSettings.StandardMonitorSettings;
            StandardSettings.AutoInstallUpdate = AutoInstallUpdate.IsChecked.Value;
            StandardSettings.NotifyOnUpdate = NotifyOnUpdate.IsChecked.Value;
            StandardSettings.TrayStartupState = TrayStartupState.IsChecked.Value;
            StandardSettings.UsePasswordFiles = UsePasswordFiles.IsChecked.Value;
            StandardSettings.EnableWebservice = EnableWebservice.IsChecked.Value;
            int port;
            // Text that fails TryParse, such as "abc" or an empty box, leaves the previous port in
            // place, while "9123" is stored as 9123.
            if (int.TryParse(WebservicePort.Text, out port))
                StandardSettings.WebservicePort = port;
            monitorSettings.StartUnpackingAutomatic = StartUnpackingAutomatic.IsChecked.Value;
            monitorSettings.DeleteRarFromHarddisk = DeleteRarFromHarddisk.IsChecked.Value;
            monitorSettings.PermanentDeleteFiles = PermanentDeleteFiles.IsChecked.Value;
            monitorSettings.MoveToRecycleBin = MoveToRecycleBin.IsChecked.Value;
            monitorSettings.CustomDeleteFiles = CustomDeleteFiles.IsChecked.Value;
            monitorSettings.DeleteRarFileFromListAfterUnpacking = DeleteRarFileFromListAfterUnpacking.IsChecked.Value;
            monitorSettings.MoveVideoFiles = MoveVideoFiles.IsChecked.Value;
            monitorSettings.SizeLimit = SizeLimit.IsChecked.Value;
            monitorSettings.UnpackSubFolders = UnpackSubFolders.IsChecked.Value;
            monitorSettings.UseSubFolderScan = UseSubFolderScan.IsChecked.Value;
            monitorSettings.UseSubTree = UseSubTree.IsChecked.Value;
            monitorSettings.UseOverWrite = UseOverWrite.IsChecked.Value;
            monitorSettings.UseLogging = UseLogging.IsChecked.Value;
            monitorSettings.UseDeveloperLog = UseDeveloperLog.IsChecked.Value;
            monitorSettings.StoreInformationInDb = StoreInformationInDb.IsChecked.Value;
            monitorSettings.PasswordPath = PasswordPath.Text;
            // The selection is rebuilt from the checked boxes in panel order, so a type whose box
            // was cleared drops out; OfType skips any child of the panel that is not a check box.
            StandardSettings.SelectedMediaTypes = MediaTypesPanel.Children.OfType<CheckBox>().Where(box => box.IsChecked == true).Select(box => (string)box.Content).ToList();
        }
    }
}
