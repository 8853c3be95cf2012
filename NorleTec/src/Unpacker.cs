using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DiscUtils.Iso9660;
using FileHolder;
using NorleTec_Production.FTP;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace NorleTec
{
    /// <summary>
    /// Unpacks one archive: rar, zip, 7z and tar through SharpCompress (a multi-volume set from its
    /// first volume), gz and tar.gz through SharpCompress's reader, iso through DiscUtils, and a
    /// split file set (.001, .002, ...) by joining its parts.
    /// </summary>
    public class Unpacker
    {
        private static readonly string[] archiveExtensions = { ".rar", ".zip", ".7z", ".tar", ".gz", ".tgz", ".iso", ".001" };

        private readonly CompressedFile file;

        public Unpacker(CompressedFile file)
        {
            this.file = file;
        }

        /// <summary>
        /// Replace files that are in the way; else they are kept and the archive's copy is skipped.
        /// </summary>
        public bool UseOverwrite { get; set; }

        /// <summary>
        /// Also unpack the archives found among what was just unpacked.
        /// </summary>
        public bool UnpackSubFiles { get; set; }

        /// <summary>
        /// When set, the archive is unpacked into a temporary folder whose files go to this host.
        /// </summary>
        public FtpHost FTPHost { get; set; }

        /// <summary>
        /// Does the whole job on the calling thread (a thread's start): TESTING, UNPACKING, then
        /// DONE, BROKEN or MISSING_PASSWORD.
        /// </summary>
        public void UnpackAsync()
        {
            file.RarStatus = CompressedFile.Status.TESTING;
            string destination = FTPHost == null ? file.UnpackDirectory : Path.Combine(Path.GetTempPath(), "UnpackMonitor-" + Guid.NewGuid().ToString("N"));
            List<string> written = new List<string>();
            try
            {
                string extension = Path.GetExtension(file.Filename).ToLowerInvariant();
                if (extension == ".001")
                    JoinSplitFiles(destination, written);
                else if (extension == ".iso")
                    UnpackIso(destination, written);
                else if (extension == ".gz" || extension == ".tgz")
                    UnpackGZip(destination, written);
                else if (!UnpackArchive(destination, written))
                    return;

                if (UnpackSubFiles)
                {
                    foreach (string path in written.Where(IsArchive))
                        new Unpacker(new CompressedFile(new FileInfo(path), Path.GetDirectoryName(path), file.MonitorID)) { UseOverwrite = UseOverwrite, UnpackSubFiles = true }.UnpackAsync();
                }
                if (FTPHost != null)
                    FTPHost.Upload(destination);
                file.RarStatus = CompressedFile.Status.DONE;
            }
            catch (Exception)
            {
                file.RarStatus = CompressedFile.Status.BROKEN;
            }
            finally
            {
                if (FTPHost != null && Directory.Exists(destination))
                    Directory.Delete(destination, true);
            }
        }

        /// <summary>
        /// A volume after the first of a set (.r00, .part2.rar, .002, ...), which is unpacked only
        /// with its first volume.
        /// </summary>
        public static bool IsLaterVolume(string name)
        {
            Match number = Regex.Match(name, @"\.part(\d+)\.rar$|\.(\d{3})$", RegexOptions.IgnoreCase);
            if (number.Success)
                return int.Parse(number.Groups[1].Value + number.Groups[2].Value) > 1;
            return Regex.IsMatch(name, @"\.r\d\d$", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// The archive's files: its first volume and the volumes that follow it.
        /// </summary>
        public static List<string> Volumes(string path)
        {
            if (path.EndsWith(".001"))
            {
                List<string> parts = new List<string>();
                string start = path.Substring(0, path.Length - 3);
                for (int i = 1; File.Exists(start + i.ToString("000")); i++)
                    parts.Add(start + i.ToString("000"));
                return parts;
            }
            try
            {
                return ArchiveFactory.GetFileParts(path).ToList();
            }
            catch (Exception)
            {
                return new List<string> { path };
            }
        }

        private static bool IsArchive(string path)
        {
            return archiveExtensions.Contains(Path.GetExtension(path).ToLowerInvariant()) && !IsLaterVolume(Path.GetFileName(path));
        }

        private void JoinSplitFiles(string destination, List<string> written)
        {
            List<string> parts = Volumes(file.FullPath);
            file.unpackedSize = parts.Sum(part => new FileInfo(part).Length);
            file.RarStatus = CompressedFile.Status.UNPACKING;
            Write(destination, Path.GetFileNameWithoutExtension(file.Filename), written, target =>
            {
                using (Stream output = File.Create(target))
                {
                    foreach (string part in parts)
                    {
                        using (Stream input = File.OpenRead(part))
                            input.CopyTo(output);
                    }
                }
            });
        }

        private void UnpackIso(string destination, List<string> written)
        {
            using (Stream stream = File.OpenRead(file.FullPath))
            using (CDReader disc = new CDReader(stream, true))
            {
                string[] names = disc.GetFiles("", "*.*", SearchOption.AllDirectories);
                file.unpackedSize = names.Sum(name => disc.GetFileLength(name));
                file.RarStatus = CompressedFile.Status.UNPACKING;
                foreach (string name in names)
                {
                    // ISO 9660 names end in a version, ";1".
                    Write(destination, Regex.Replace(name, @";\d+$", ""), written, target =>
                    {
                        using (Stream input = disc.OpenFile(name, FileMode.Open))
                        using (Stream output = File.Create(target))
                            input.CopyTo(output);
                    });
                }
            }
        }

        /// <summary>
        /// gz holds one file, often a tar; the reader unpacks the tar inside a tar.gz.
        /// </summary>
        private void UnpackGZip(string destination, List<string> written)
        {
            using (Stream stream = File.OpenRead(file.FullPath))
            using (IReader reader = ReaderFactory.Open(stream, new ReaderOptions()))
            {
                file.RarStatus = CompressedFile.Status.UNPACKING;
                while (reader.MoveToNextEntry())
                {
                    if (reader.Entry.IsDirectory)
                        continue;
                    file.unpackedSize += reader.Entry.Size;
                    string key = string.IsNullOrEmpty(reader.Entry.Key) ? Path.GetFileNameWithoutExtension(file.Filename) : reader.Entry.Key;
                    Write(destination, key, written, target => reader.WriteEntryToFile(target, new ExtractionOptions { Overwrite = true }));
                }
            }
        }

        /// <returns>false when no password opens the archive (MISSING_PASSWORD).</returns>
        private bool UnpackArchive(string destination, List<string> written)
        {
            string password;
            if (!FindPassword(out password))
            {
                file.RarStatus = CompressedFile.Status.MISSING_PASSWORD;
                return false;
            }
            file.Password = password;
            file.RarStatus = CompressedFile.Status.UNPACKING;
            using (IArchive archive = ArchiveFactory.Open(new FileInfo(file.FullPath), new ReaderOptions { Password = password }))
            {
                foreach (IArchiveEntry entry in archive.Entries.Where(e => !e.IsDirectory))
                    Write(destination, entry.Key, written, target => entry.WriteToFile(target, new ExtractionOptions { Overwrite = true }));
            }
            return true;
        }

        /// <summary>
        /// Tries no password, then each line of the password file, by reading the archive's first
        /// (encrypted) file; reads the unpacked size on the way. Throws when the archive is broken.
        /// </summary>
        private bool FindPassword(out string password)
        {
            List<string> candidates = new List<string> { null };
            if (!string.IsNullOrEmpty(CompressedFile.customPasswordPath) && File.Exists(CompressedFile.customPasswordPath))
                candidates.AddRange(File.ReadAllLines(CompressedFile.customPasswordPath).Where(line => line.Length > 0));

            foreach (string candidate in candidates)
            {
                try
                {
                    using (IArchive archive = ArchiveFactory.Open(new FileInfo(file.FullPath), new ReaderOptions { Password = candidate }))
                    {
                        List<IArchiveEntry> entries = archive.Entries.Where(e => !e.IsDirectory).ToList();
                        IArchiveEntry first = entries.FirstOrDefault(e => e.IsEncrypted) ?? entries.FirstOrDefault();
                        if (first != null)
                        {
                            using (Stream stream = first.OpenEntryStream())
                                stream.CopyTo(Stream.Null);
                        }
                        file.unpackedSize = entries.Sum(e => e.Size);
                        password = candidate;
                        return true;
                    }
                }
                catch (CryptographicException)
                {
                    // Not this password.
                }
            }
            password = null;
            return false;
        }

        private void Write(string destination, string key, List<string> written, Action<string> write)
        {
            string target = Path.Combine(destination, key.Replace('\\', '/').TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(target) && !UseOverwrite)
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            write(target);
            written.Add(target);
        }
    }
}
