using System.IO;
using System.Threading;

namespace FileHolder
{
    /// <summary>
    /// One archive that a monitor (or the history window) unpacks, and how far that has come.
    /// </summary>
    public class CompressedFile
    {
        public enum Status { NEW, TESTING, UNPACKING, DONE, SKIPPED, BROKEN, MISSING_PASSWORD }

        public delegate void StatusChanged(CompressedFile file);

        /// <summary>
        /// Raised on every change of RarStatus.
        /// </summary>
        public event StatusChanged statusChanged;

        /// <summary>
        /// A text file with one password a line, tried in turn on an encrypted archive; null or
        /// empty when the user keeps no password file.
        /// </summary>
        public static string customPasswordPath;

        private static int lastRarFileID;
        private Status rarStatus = Status.NEW;

        /// <param name="monitorID">The monitor that found the archive, or -1 for none.</param>
        public CompressedFile(FileInfo archive, string unpackDirectory, int monitorID)
        {
            Filename = archive.Name;
            Root = archive.DirectoryName;
            UnpackDirectory = unpackDirectory;
            MonitorID = monitorID;
            packSize = archive.Exists ? archive.Length : 0;
            RarFileID = Interlocked.Increment(ref lastRarFileID);
        }

        public string Filename { get; private set; }
        public string Root { get; private set; }
        public string UnpackDirectory { get; set; }
        public long packSize { get; set; }
        public long unpackedSize { get; set; }
        public string Password { get; set; }
        public int RarFileID { get; private set; }
        public int MonitorID { get; private set; }

        /// <summary>
        /// The archive's path.
        /// </summary>
        public string FullPath
        {
            get { return Path.Combine(Root, Filename); }
        }

        public Status RarStatus
        {
            get { return rarStatus; }
            set
            {
                rarStatus = value;
                StatusChanged handler = statusChanged;
                if (handler != null)
                    handler(this);
            }
        }
    }
}
