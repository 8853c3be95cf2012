using System.Collections.Generic;
using FileHolder;

namespace Configuration
{
    /// <summary>
    /// The history file: what was unpacked.
    /// </summary>
    public class History
    {
        public const string FileName = "history.xml";

        private static History instance;

        public List<HistoryItem> historyList { get; set; }

        /// <summary>
        /// The history read from its file (an empty one without a file).
        /// </summary>
        public static History Singleton()
        {
            if (instance == null)
                instance = XmlFile.Load<History>(FileName) ?? new History { historyList = new List<HistoryItem>() };
            return instance;
        }

        public void SaveChanges()
        {
            XmlFile.Save(FileName, this);
        }
    }
}
