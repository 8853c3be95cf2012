namespace Configuration
{
    /// <summary>
    /// The options that a new monitor starts with.
    /// </summary>
    public class StandardMonitorSettings
    {
        public StandardMonitorSettings()
        {
            StartUnpackingAutomatic = true;
            UseLogging = true;
            PermanentDeleteFiles = true;
            PasswordPath = "";
        }

        public bool StartUnpackingAutomatic { get; set; }
        public bool DeleteRarFromHarddisk { get; set; }
        public bool DeleteRarFileFromListAfterUnpacking { get; set; }
        public bool PermanentDeleteFiles { get; set; }
        public bool MoveToRecycleBin { get; set; }
        public bool CustomDeleteFiles { get; set; }
        public bool MoveVideoFiles { get; set; }
        public bool SizeLimit { get; set; }
        public bool UnpackSubFolders { get; set; }
        public bool UseSubFolderScan { get; set; }
        public bool UseSubTree { get; set; }
        public bool UseOverWrite { get; set; }
        public bool UseLogging { get; set; }
        public bool UseDeveloperLog { get; set; }
        public bool StoreInformationInDb { get; set; }
        public string PasswordPath { get; set; }
    }
}
