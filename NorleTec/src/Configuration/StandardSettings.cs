using System.Collections.Generic;
using System.Xml.Serialization;

namespace Configuration
{
    /// <summary>
    /// The program's settings, and the options that a new monitor starts with.
    /// </summary>
    public class StandardSettings
    {
        public StandardSettings()
        {
            StandardMonitorSettings = new StandardMonitorSettings();
            NotifyOnUpdate = true;
            UpdateOnExit = true;
            WebservicePort = 8088;
        }

        public StandardMonitorSettings StandardMonitorSettings { get; set; }
        public bool AutoInstallUpdate { get; set; }
        public bool NotifyOnUpdate { get; set; }
        public bool UpdateAtStartUp { get; set; }
        public bool UpdateOnExit { get; set; }
        public bool EnableShellExtension { get; set; }
        public bool Registered { get; set; }
        public bool TrayStartupState { get; set; }
        public bool WindowsStartupState { get; set; }
        public bool UsePasswordFiles { get; set; }
        public bool EnableWebservice { get; set; }
        public int WebservicePort { get; set; }

        /// <summary>
        /// The known media types, which the Settings window shows; kept in the media types file.
        /// </summary>
        [XmlIgnore]
        public List<string> mediaTypes { get; set; }

        /// <summary>
        /// The media types that the user chose; kept in the media types file.
        /// </summary>
        [XmlIgnore]
        public List<string> SelectedMediaTypes { get; set; }
    }
}
