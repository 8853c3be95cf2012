using System.IO;

namespace FileHolder
{
    /// <summary>
    /// One archive that was unpacked or found broken, as the history file keeps it.
    /// </summary>
    public class HistoryItem
    {
        public string Filename { get; set; }
        public string Password { get; set; }
        public string RootDirectory { get; set; }
        public string UnpackDirectory { get; set; }
        public string UnpackedTimeStamp { get; set; }
        public string Status { get; set; }
        public int RarID { get; set; }

        /// <summary>
        /// The archive's path, the folder it was found in joined with its name.
        /// </summary>
        public string FullFilename
        {
            get { return Path.Combine(RootDirectory ?? "", Filename ?? ""); }
        }
    }
}
