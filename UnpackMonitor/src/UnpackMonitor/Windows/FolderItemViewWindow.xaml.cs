/*
 * Settings dialog for one monitored folder, used as a property bag: the caller fills the public
 * properties, shows the window, and reads them back after it closes. Window_Loaded copies each
 * property into its control and subscribes the Closing handler. That handler copies the controls
 * back, defaulting a bad scan interval to 10 and enabling the media size filter only for a numeric
 * size. The radio-button and combo-box handlers keep the delete mode exclusive and switch between
 * the local path and the FTP fields, while GetFtpHost turns those fields into a host object.
 */
using System;
using System.ComponentModel;
using System.Windows;
using FileHolder;
using NorleTec_Production.FTP;
using NorleTec;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;

namespace UnpackMonitor.Windows
{
    /// <summary>
    /// Interaction logic for FolderItemViewWindow.xaml
    /// </summary>
    public partial class FolderItemViewWindow : System.Windows.Window
    {
        public FolderItemViewWindow()
        {
            InitializeComponent();
        }

         /// <summary>
         /// Must run after the caller has set the properties, because it only copies them into the
         /// controls. The Closing handler is attached here, so values are written back only for a
         /// window that got this far.
         /// </summary>
         private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // A zero or negative interval falls back to 10 minutes, matching the fallback applied
            // when the window closes.
            timeInterval = timeInterval > 0 ? timeInterval : 10;
            programToLaunch.Text = LaunchProgram;
            monitoredFolder.Text = MonitoredPath;
            unpackFolder.Text = UnpackPath;
            stopUnpackingUnderOneGb.IsChecked = SizeLimit;
            MoveMediaFiles.IsChecked = MoveVideoFiles;
            DeleteRar.IsChecked = RemoveFilesFromHDD;
            unpackRarFilesFromUnpackFolder.IsChecked = UnpackSubFolders;
            CustomDelete.IsChecked = CustomDeleteFiles;
            PermanentlyDelete.IsChecked = PermanentDeleteFiles;
            RecycleBin.IsChecked = MoveToRecycleBin;
             timeScanInterval.Text = timeInterval.ToString();
            UseSubFolderScanning.IsChecked = UseSubFolderScan;
            UseSubTreeStructure.IsChecked = UseSubTree;
             UseOverWriteFunctionality.IsChecked = UseOverWrite;
            UnpackRarFunctionality.IsChecked = UnpackRar;
            UnpackZipFunctionality.IsChecked = UnpackZip;
            Unpack7ZipFunctionality.IsChecked = Unpack7Zip;
            UnpackIsoFunctionality.IsChecked = UnpackIso;
            UnpackHjFilesFunctionality.IsChecked = UnpackHjFiles;
            UseNewFolder.IsChecked = UseSeparateFolders;
            // Empty while the filter is off, as closing turns the filter on for any number here.
            MediaSizeText.Text = UseMediaSizeFilter ? MediaSize.ToString() : "";
             // The stored mode overrides the three delete booleans set just above, so any mismatch
             // between them resolves in favour of deleteMode. A value outside these three cases
             // throws and stops the load.
             switch (deleteMode)
            {
                case DeleteMode.Permanent:
                    PermanentlyDelete.IsChecked = true;
                    break;
                case DeleteMode.Recycle:
                    RecycleBin.IsChecked = true;
                    break;
                case DeleteMode.Custom:
                    CustomDelete.IsChecked = true;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Item order fixes the meaning of UnpackProtocol: index 0 is a local path and 1 is
            // FTP, as protocol_SelectionChanged and GetFtpHost expect.
            protocol.Items.Add("File://");
            protocol.Items.Add("FTP://");
            protocol.SelectedIndex = UnpackProtocol;
            Closing+=new System.ComponentModel.CancelEventHandler(FolderItemViewWindow_Closing);
        }

        /// <summary>
        /// Returns null unless UnpackProtocol is 1. It reads the property, not the combo box, so a
        /// protocol change made in the open window counts only after Closing has stored it. A port
        /// that is not an integer falls back to 21: "2121" gives 2121, while "" or "ftp" gives 21.
        /// </summary>
        public FtpHost GetFtpHost()
        {
            if (UnpackProtocol == 1)
            {
                int port = 21;
                int parsedPort;
                if(int.TryParse(FtpPortText.Text, out parsedPort))
                {
                    port = parsedPort;
                }
                return new FtpHost(FtpHostText.Text, FtpUserText.Text, FtpPassText.Password, port);
            }
            return null;
        }

        /// <summary>
        /// Copies every control back into its property so the caller can read the edited values
        /// after the window has closed. Only the interval, media size and delete mode get extra
        /// handling below.
        /// </summary>
        private void FolderItemViewWindow_Closing(object sender, CancelEventArgs e)
        {
            MonitoredPath = monitoredFolder.Text;
            UnpackPath = unpackFolder.Text;
            SizeLimit = stopUnpackingUnderOneGb.IsChecked.Value;
            MoveVideoFiles = MoveMediaFiles.IsChecked.Value;
            RemoveFilesFromHDD = DeleteRar.IsChecked.Value;
            UnpackSubFolders = unpackRarFilesFromUnpackFolder.IsChecked.Value;
            CustomDeleteFiles = CustomDelete.IsChecked.Value;
            PermanentDeleteFiles = PermanentlyDelete.IsChecked.Value;
            MoveToRecycleBin = RecycleBin.IsChecked.Value;
            LaunchProgram = programToLaunch.Text;
            UseSubFolderScan = UseSubFolderScanning.IsChecked.Value;
            UseSubTree = UseSubTreeStructure.IsChecked.Value;
            UseOverWrite = UseOverWriteFunctionality.IsChecked.Value;
            UnpackRar = UnpackRarFunctionality.IsChecked.Value;
            UnpackZip = UnpackZipFunctionality.IsChecked.Value;
            Unpack7Zip = Unpack7ZipFunctionality.IsChecked.Value;
            UnpackIso = UnpackIsoFunctionality.IsChecked.Value;
            UnpackHjFiles = UnpackHjFilesFunctionality.IsChecked.Value;
            UseSeparateFolders = UseNewFolder.IsChecked.Value;
            UnpackProtocol = protocol.SelectedIndex;
            
            try
            {
                // A non-numeric interval or 0 both become 10 minutes. A negative number is stored
                // as it is, and only corrected to 10 the next time the window loads.
                timeInterval = int.Parse(timeScanInterval.Text);
                timeInterval = timeInterval == 0 ? 10 : timeInterval;
            }
            catch (Exception)
            {

                timeInterval = 10;
            }
            // Any integer text, including 0 or a negative number, enables the filter. For example,
            // "700" gives MediaSize 700 with the filter on, while "" or "abc" gives 0 with the
            // filter off.
            try
            {
                MediaSize = int.Parse(MediaSizeText.Text);
                UseMediaSizeFilter = true;
            }
            catch (Exception)
            {

                MediaSize = 0;
                UseMediaSizeFilter = false;
            }
            // Checked in the order Custom, Permanent, Recycle, so Custom wins if several are set.
            // If none is checked, deleteMode keeps the value it had when the window opened.
            if (CustomDelete.IsChecked == true)
            {
                deleteMode = DeleteMode.Custom;
            }
            else if (PermanentlyDelete.IsChecked == true)
            {
                deleteMode = DeleteMode.Permanent;
            }
            else if (RecycleBin.IsChecked == true)
            {
                deleteMode = DeleteMode.Recycle;
            }
        }

        /// <summary>
        /// These properties are the dialog's input and output: Window_Loaded reads them, and the
        /// Closing handler overwrites them.
        /// </summary>
        public string MonitoredPath { get; set; }
        public string UnpackPath { get; set; }
        public string LaunchProgram { get; set; }
        /// <summary>
        /// Never 0 once either handler has run, but it can be negative after Closing.
        /// </summary>
        public int timeInterval { get; set; }
        public int MediaSize { get; set; }
        /// <summary>
        /// Selected index of the protocol combo box: 0 for a local path, 1 for FTP.
        /// </summary>
        public int UnpackProtocol { get; set; }
        public bool SizeLimit { get; set; }
        public bool MoveVideoFiles { get; set; }
        public bool RemoveFilesFromHDD { get; set; }
        public bool UnpackSubFolders { get; set; }
        public bool PermanentDeleteFiles { get; set; }
        public bool CustomDeleteFiles { get; set; }
        public bool MoveToRecycleBin { get; set; }
        public bool UseSubFolderScan { get; set; }
        public bool UseSubTree { get; set; }
        public bool UseOverWrite { get; set; }
        public bool UnpackZip { get; set; }
        public bool UnpackRar { get; set; }
        public bool Unpack7Zip { get; set; }
        public bool UnpackIso { get; set; }
        public bool UnpackHjFiles { get; set; }
        public bool UseSeparateFolders { get; set; }
        public bool UseMediaSizeFilter { get; set; }
        public DeleteMode deleteMode { get; set; }

    
        /// <summary>
        /// Update the unpack folder
        /// </summary>
        private void unpackPathChange_Click(object sender, RoutedEventArgs e)
        {
            // Only an OK result replaces the unpack folder text. Cancelling leaves the typed path
            // as it was.
            System.Windows.Forms.FolderBrowserDialog d = new System.Windows.Forms.FolderBrowserDialog();
            if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                 unpackFolder.Text = d.SelectedPath;
        }

        /// <summary>
        /// Enable or disable the advanced delete options
        /// </summary>
        private void  DeleteRar_Checked(object sender, RoutedEventArgs e)
        {
            // The advanced delete options are enabled exactly while the delete check box is
            // ticked. Reading Value assumes the box is never in the indeterminate state.
            deleteRarOptions.IsEnabled = DeleteRar.IsChecked.Value;
        }

        /// <summary>
        /// Makes sure only one of the delete option is set
        /// </summary>
        private void DeleteMode_Checked(object sender, RoutedEventArgs e) 
        {
            // The sender must be one of the three delete radio buttons, and the switch matches
            // their names as strings, so renaming a button silently skips clearing the others.
            // Clearing the other two keeps at most one checked, which the Closing handler relies
            // on when it derives deleteMode.
            System.Windows.Controls.RadioButton item = (System.Windows.Controls.RadioButton)sender;
            switch (item.Name)
            {
                case "PermanentlyDelete":
                    RecycleBin.IsChecked = false;
                    CustomDelete.IsChecked = false;
                 break;
                case "RecycleBin":
                    PermanentlyDelete.IsChecked = false;
                    CustomDelete.IsChecked = false;
                 break;
                case "CustomDelete":
                    PermanentlyDelete.IsChecked = false;
                    RecycleBin.IsChecked = false;
                 break;
            }

            
        }

     
        /// <summary>
        /// On selection changed, switch between the local and the FTP settings
        /// so that only the selected one is visible.
        /// </summary>
     
        private void protocol_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Index 0 shows the local folder picker, and index 1 shows the FTP fields with the
            // window 30 units taller to fit them. Any other index, such as -1 with no selection,
            // changes nothing.
            switch(protocol.SelectedIndex)
            {
                case 0:
                    selectPath.Visibility = Visibility.Visible;
                    FtpProtocol.Visibility = Visibility.Collapsed;
                    this.Height = 600;
                    break;
                case 1:
                    FtpProtocol.Visibility = Visibility.Visible;
                    selectPath.Visibility = Visibility.Collapsed;
                   this.Height = 630;
                    break;
            }
        }
    }
}
