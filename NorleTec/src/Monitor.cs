using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Configuration;
using FileHolder;
using Microsoft.VisualBasic.FileIO;
using NorleTec_Production.FTP;

namespace NorleTec
{
    /// <summary>
    /// Watches one folder: each round it takes the new archives found there into its list, unpacks
    /// them one by one, then waits TimeInterval minutes or until ScanNow. Kept in the settings
    /// file, with the archives it has done or was told to leave alone.
    /// </summary>
    public class Monitor
    {
        public delegate void ListChangedHandler(List<CompressedFile> list);

        public delegate void ScanDoneHandler(int monitorID, int timeInterval);

        public event ListChangedHandler ListChanged;

        public event ScanDoneHandler ScanDone;

        private const long OneGigabyte = 1024L * 1024 * 1024;
        private static readonly object idLock = new object();
        private static int lastMonitorID;

        private readonly List<CompressedFile> files = new List<CompressedFile>();
        private readonly AutoResetEvent scanSignal = new AutoResetEvent(false);
        private Thread worker;
        private volatile bool keepAlive;
        private int monitorID;
        private List<string> approvedFiles = new List<string>();

        public Monitor()
        {
            lock (idLock)
                monitorID = ++lastMonitorID;
            TimeInterval = 10;
            MediaFiles = new List<string>();
            DoneFiles = new List<string>();
            BannedFiles = new List<string>();
        }

        public Monitor(string root, string unpackFolder) : this()
        {
            Root = root;
            UnpackFolder = unpackFolder;
            KeepAlive = true;
        }

        /// <summary>
        /// Takes every option from the standard monitor settings.
        /// </summary>
        public Monitor(string root, string unpackFolder, int scanTime, StandardMonitorSettings settings) : this(root, unpackFolder)
        {
            TimeInterval = scanTime;
            KeepAlive = settings.StartUnpackingAutomatic;
            DeleteRarFiles = settings.DeleteRarFromHarddisk;
            DeleteFileMode = settings.PermanentDeleteFiles ? DeleteMode.Permanent : settings.MoveToRecycleBin ? DeleteMode.Recycle : settings.CustomDeleteFiles ? DeleteMode.Custom : DeleteMode.Permanent;
            DeleteFilesFromList = settings.DeleteRarFileFromListAfterUnpacking;
            UseLogging = settings.UseLogging;
            UseDeveloperLog = settings.UseDeveloperLog;
            SaveInformationInDb = settings.StoreInformationInDb;
            UnpackSubFiles = settings.UnpackSubFolders;
            UseSubFolderScan = settings.UseSubFolderScan;
            UseSubTree = settings.UseSubTree;
            UseOverwrite = settings.UseOverWrite;
            SizeLimitEnabled = settings.SizeLimit;
            MoveMediaFiles = settings.MoveVideoFiles;
            PasswordPath = settings.PasswordPath;
        }

        /// <summary>
        /// Unique among the monitors of this run, those read from the settings file included.
        /// </summary>
        public int MonitorID
        {
            get { return monitorID; }
            set
            {
                monitorID = value;
                lock (idLock)
                    lastMonitorID = Math.Max(lastMonitorID, value);
            }
        }

        public string Root { get; set; }
        public string UnpackFolder { get; set; }

        /// <summary>
        /// Minutes between two rounds.
        /// </summary>
        public int TimeInterval { get; set; }

        public bool KeepAlive { get { return keepAlive; } set { keepAlive = value; } }
        public bool Loaded { get; set; }

        /// <summary>
        /// The extensions of the archives to take (".rar", ".zip", ...).
        /// </summary>
        public List<string> ApprovedFiles { get { return approvedFiles; } set { approvedFiles = value ?? new List<string>(); } }

        public bool DeleteRarFiles { get; set; }
        public DeleteMode DeleteFileMode { get; set; }
        public bool DeleteFilesFromList { get; set; }
        public bool UseLogging { get; set; }
        public bool UseDeveloperLog { get; set; }
        public bool SaveInformationInDb { get; set; }
        public bool UnpackSubFiles { get; set; }
        public bool UseSubFolderScan { get; set; }
        public bool UseSubTree { get; set; }
        public bool UseSeparateFolders { get; set; }
        public bool UseOverwrite { get; set; }
        public bool SizeLimitEnabled { get; set; }
        public bool MoveMediaFiles { get; set; }

        /// <summary>
        /// The extensions of the media files to move (".avi", ...).
        /// </summary>
        public List<string> MediaFiles { get; set; }

        public bool UseMediaSize { get; set; }

        /// <summary>
        /// The least size, in MB, of a media file that is moved when UseMediaSize is set.
        /// </summary>
        public int MediaSize { get; set; }

        public string LaunchProgram { get; set; }
        public string PasswordPath { get; set; }
        public FtpHost FTPHost { get; set; }

        /// <summary>
        /// The archives that ended DONE or BROKEN, which are not taken again.
        /// </summary>
        public List<string> DoneFiles { get; set; }

        /// <summary>
        /// The archives that the user removed from the list, which are never taken again.
        /// </summary>
        public List<string> BannedFiles { get; set; }

        /// <summary>
        /// Starts the monitor's thread, which runs while KeepAlive; does nothing while it runs.
        /// </summary>
        public void Start()
        {
            lock (scanSignal)
            {
                if (!KeepAlive || (worker != null && worker.IsAlive))
                    return;
                worker = new Thread(Run) { Name = "Monitor " + MonitorID, IsBackground = true };
                worker.Start();
            }
        }

        /// <summary>
        /// Ends the wait between two rounds; after KeepAlive = false, this ends the thread.
        /// </summary>
        public void ScanNow()
        {
            scanSignal.Set();
        }

        /// <summary>
        /// Forgets the list and what was done, so that the next round finds the archives anew.
        /// </summary>
        public void resetFoundList()
        {
            lock (files)
            {
                files.Clear();
                DoneFiles.Clear();
            }
            RaiseListChanged();
        }

        /// <summary>
        /// Drops the archive from the list and never takes it again.
        /// </summary>
        /// <param name="path">The archive's unpack directory and name, joined with a backslash.</param>
        public void banFile(string path)
        {
            lock (files)
            {
                foreach (CompressedFile file in files.Where(f => f.UnpackDirectory + "\\" + f.Filename == path).ToList())
                {
                    BannedFiles.Add(file.FullPath);
                    files.Remove(file);
                }
            }
            RaiseListChanged();
        }

        private void Run()
        {
            while (KeepAlive)
            {
                try
                {
                    Scan();
                }
                catch (Exception ex)
                {
                    LogError("Monitor.Run", ex);
                }
                scanSignal.WaitOne(TimeSpan.FromMinutes(Math.Max(TimeInterval, 1)));
            }
        }

        private void Scan()
        {
            List<string> folders = new List<string> { Root };
            if (UseSubFolderScan)
                folders.AddRange(Directory.GetDirectories(Root, "*", System.IO.SearchOption.AllDirectories));

            if (MoveMediaFiles)
                MoveMedia(folders);

            if (TakeNewArchives(folders))
                RaiseListChanged();

            List<CompressedFile> pending;
            lock (files)
                pending = files.Where(f => f.RarStatus != CompressedFile.Status.DONE && f.RarStatus != CompressedFile.Status.BROKEN).ToList();
            foreach (CompressedFile file in pending)
            {
                if (!KeepAlive)
                    break;
                Unpack(file);
            }
            if (pending.Count > 0)
                RaiseListChanged();

            ScanDoneHandler scanDone = ScanDone;
            if (scanDone != null)
                scanDone(MonitorID, TimeInterval);
        }

        private bool TakeNewArchives(List<string> folders)
        {
            bool taken = false;
            foreach (string path in folders.SelectMany(Directory.GetFiles))
            {
                if (!ApprovedFiles.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase) || Unpacker.IsLaterVolume(Path.GetFileName(path)))
                    continue;
                lock (files)
                {
                    if (DoneFiles.Contains(path) || BannedFiles.Contains(path) || files.Any(f => f.FullPath == path))
                        continue;
                    files.Add(new CompressedFile(new FileInfo(path), Destination(path), MonitorID));
                }
                taken = true;
            }
            return taken;
        }

        private void Unpack(CompressedFile file)
        {
            if (SizeLimitEnabled && new DriveInfo(Path.GetPathRoot(Path.GetFullPath(file.UnpackDirectory))).AvailableFreeSpace < OneGigabyte)
            {
                file.RarStatus = CompressedFile.Status.SKIPPED;
                Log("Skipped " + file.FullPath + ": less than 1 GB free in " + file.UnpackDirectory);
                return;
            }

            new Unpacker(file) { UseOverwrite = UseOverwrite, UnpackSubFiles = UnpackSubFiles, FTPHost = FTPHost }.UnpackAsync();
            Log(string.Format("{0}: {1}", file.FullPath, file.RarStatus));
            if (file.RarStatus != CompressedFile.Status.DONE && file.RarStatus != CompressedFile.Status.BROKEN)
                return;

            lock (files)
            {
                DoneFiles.Add(file.FullPath);
                if (DeleteFilesFromList)
                    files.Remove(file);
            }
            if (file.RarStatus == CompressedFile.Status.DONE && DeleteRarFiles)
            {
                try
                {
                    DeleteArchive(file);
                }
                catch (Exception ex)
                {
                    LogError("Monitor.DeleteArchive", ex);
                }
            }
        }

        /// <summary>
        /// Permanent and Recycle remove the archive and its volumes; Custom removes every file of
        /// its set, the files in its folder named after it (volumes, .sfv, .nfo, ...).
        /// </summary>
        private void DeleteArchive(CompressedFile file)
        {
            List<string> doomed = DeleteFileMode == DeleteMode.Custom
                ? Directory.GetFiles(file.Root, BaseName(file.Filename) + ".*").ToList()
                : Unpacker.Volumes(file.FullPath);
            foreach (string path in doomed)
            {
                if (DeleteFileMode == DeleteMode.Recycle)
                    FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                else
                    File.Delete(path);
                Log("Deleted " + path);
            }
        }

        /// <summary>
        /// Moves the media files of the scanned folders to the unpack folder; with UseMediaSize only
        /// those of at least MediaSize MB.
        /// </summary>
        private void MoveMedia(List<string> folders)
        {
            foreach (string path in folders.SelectMany(Directory.GetFiles))
            {
                FileInfo media = new FileInfo(path);
                if (!MediaFiles.Contains(media.Extension, StringComparer.OrdinalIgnoreCase) || (UseMediaSize && media.Length < MediaSize * 1024L * 1024))
                    continue;
                string folder = UseSubTree ? Path.Combine(UnpackFolder, RelativeFolder(media.DirectoryName)) : UnpackFolder;
                string target = Path.Combine(folder, media.Name);
                if (Path.GetFullPath(target) == media.FullName || (File.Exists(target) && !UseOverwrite))
                    continue;
                Directory.CreateDirectory(folder);
                if (File.Exists(target))
                    File.Delete(target);
                media.MoveTo(target);
                Log("Moved " + path + " to " + folder);
            }
        }

        private string Destination(string archive)
        {
            string destination = UnpackFolder;
            if (UseSubTree)
                destination = Path.Combine(destination, RelativeFolder(Path.GetDirectoryName(archive)));
            if (UseSeparateFolders)
                destination = Path.Combine(destination, BaseName(Path.GetFileName(archive)));
            return destination;
        }

        /// <summary>
        /// The folder's path below Root, "" for Root itself.
        /// </summary>
        private string RelativeFolder(string folder)
        {
            string root = Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar);
            string full = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
            return full.Length > root.Length ? full.Substring(root.Length + 1) : "";
        }

        /// <summary>
        /// The name of the archive's set: its name less the extension and a ".partN".
        /// </summary>
        private static string BaseName(string filename)
        {
            return Regex.Replace(Path.GetFileNameWithoutExtension(filename), @"\.part\d+$", "", RegexOptions.IgnoreCase);
        }

        private void Log(string message)
        {
            if (UseLogging)
                ErrorLogger.noteError(message, ErrorLogger.LogType.USER, SaveInformationInDb);
        }

        private void LogError(string where, Exception ex)
        {
            if (UseDeveloperLog)
                ErrorLogger.noteError(where + ": " + ex.Message, ErrorLogger.LogType.SYSTEM, SaveInformationInDb);
        }

        private void RaiseListChanged()
        {
            List<CompressedFile> list;
            lock (files)
                list = new List<CompressedFile>(files);
            ListChangedHandler listChanged = ListChanged;
            if (listChanged != null)
                listChanged(list);
        }
    }
}
