using System.Collections.Generic;

namespace Configuration
{
    /// <summary>
    /// The media types file: the known media extensions and those that the monitors move.
    /// </summary>
    public class MediaTypes
    {
        public const string FileName = "mediatypes.xml";

        private static readonly string[] videoTypes = { ".avi", ".mkv", ".mp4", ".m4v", ".mpg", ".mpeg", ".wmv", ".mov", ".divx", ".ts", ".vob", ".flv" };

        private static MediaTypes instance;

        public List<string> mediaTypesList { get; set; }
        public List<string> customSelectedMedias { get; set; }

        /// <summary>
        /// The media types read from their file; without a file the common video types, all chosen.
        /// </summary>
        public static MediaTypes Singleton()
        {
            if (instance == null)
                instance = XmlFile.Load<MediaTypes>(FileName) ?? new MediaTypes { mediaTypesList = new List<string>(videoTypes), customSelectedMedias = new List<string>(videoTypes) };
            return instance;
        }

        public void SaveChanges()
        {
            XmlFile.Save(FileName, this);
        }
    }
}
