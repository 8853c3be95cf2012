using System.Collections.Generic;
using FileHolder;
using Monitor = NorleTec.Monitor;

namespace Configuration
{
    /// <summary>
    /// The settings file: the monitors, the folder list and the program's settings.
    /// </summary>
    public class Settings
    {
        public delegate void OldSettings(string version);

        /// <summary>
        /// Raised by LoadSettings when the file was written by an older version, with that version.
        /// </summary>
        public static event OldSettings OldSettingsFile;

        public const string FileName = "settings.xml";

        /// <summary>
        /// The program's version, as double.ToString() gives it in the current culture.
        /// </summary>
        public static readonly string CurrentVersion = VersionNumber.ToString();

        private const double VersionNumber = 2.7;

        private static Settings instance;

        public Settings()
        {
            Version = CurrentVersion;
            monitors = new List<Monitor>();
            directories = new List<FolderViewItem>();
            StandardSettings = new StandardSettings();
        }

        public static Settings Singleton()
        {
            if (instance == null)
                instance = new Settings();
            return instance;
        }

        public string Version { get; set; }
        public List<Monitor> monitors { get; set; }
        public List<FolderViewItem> directories { get; set; }
        public StandardSettings StandardSettings { get; set; }

        /// <summary>
        /// The history, which files of version 1.21 and before held; it has a file of its own now.
        /// </summary>
        public List<HistoryItem> historyItems { get; set; }

        #region The settings of files of version 2.6 and before, now in StandardSettings

        public bool CustomDeleteFiles { get; set; }
        public bool DeleteRarFileFromListAfterUnpacking { get; set; }
        public bool DeleteRarFromHarddisk { get; set; }
        public bool MoveToRecycleBin { get; set; }
        public bool MoveVideoFiles { get; set; }
        public string PasswordPath { get; set; }
        public bool PermanentDeleteFiles { get; set; }
        public bool SizeLimit { get; set; }
        public bool StartUnpackingAutomatic { get; set; }
        public bool StoreInformationInDb { get; set; }
        public bool UnpackSubFolders { get; set; }
        public bool UseDeveloperLog { get; set; }
        public bool UseLogging { get; set; }
        public bool UseOverWrite { get; set; }
        public bool UseSubFolderScan { get; set; }
        public bool UseSubTree { get; set; }
        public bool AutoUpdate { get; set; }
        public bool EnableShellExtension { get; set; }
        public bool NotifyOnUpdate { get; set; }
        public bool Registered { get; set; }
        public bool StartInTray { get; set; }
        public bool UsePasswordFiles { get; set; }
        public bool StartApplicationOnWindowsStartup { get; set; }

        #endregion

        /// <summary>
        /// Reads the settings file into the instance that Singleton returns from now on; without a
        /// file the settings stay as they are. A file of an older version raises OldSettingsFile,
        /// then carries the current version and is saved.
        /// </summary>
        public void LoadSettings()
        {
            Settings loaded = XmlFile.Load<Settings>(FileName);
            if (loaded == null)
                return;
            instance = loaded;

            string fileVersion = loaded.Version;
            double version;
            if (double.TryParse(fileVersion, out version) && version < VersionNumber)
            {
                loaded.Version = CurrentVersion;
                OldSettings oldSettingsFile = OldSettingsFile;
                if (oldSettingsFile != null)
                    oldSettingsFile(fileVersion);
                instance.SaveChanges();
            }
        }

        public void SaveChanges()
        {
            XmlFile.Save(FileName, this);
        }
    }
}
