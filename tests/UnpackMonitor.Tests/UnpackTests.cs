/*
 * Drives the unpack engine from start to finish. Each test builds archives in a fresh temporary
 * workspace, points a monitor from a watched folder to an unpacked folder, and lets it run whole
 * scan rounds. It then checks what was written, moved or deleted. Workspace.Run starts the monitor
 * with KeepAlive on and blocks until ScanDone fires; Again scans once more; disposing turns
 * KeepAlive off and calls ScanNow so the worker can leave. Other tests drive Unpacker directly on
 * a CompressedFile without a monitor.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using FileHolder;
using NorleTec;
using NorleTec_Production.FTP;
using SharpCompress.Common;
using Xunit;
using Monitor = NorleTec.Monitor;

namespace UnpackMonitor.Tests
{
    /// <summary>
    /// The unpack engine: Monitor, Unpacker and CompressedFile on archives made by the tests.
    /// </summary>
    public class UnpackTests : IDisposable
    {
        /// <summary>
        /// xunit creates a new instance for each test, so every test gets its own folder, which
        /// Dispose removes.
        /// </summary>
        private readonly Workspace work = new Workspace();
        private readonly string watched;
        private readonly string unpacked;

        public UnpackTests()
        {
            watched = work.Path("watched");
            unpacked = work.Path("unpacked");
            Directory.CreateDirectory(watched);
            Directory.CreateDirectory(unpacked);
        }

        public void Dispose()
        {
            work.Dispose();
        }

        /// <summary>
        /// With no extensions given, only .zip is approved.
        /// </summary>
        private Monitor NewMonitor(params string[] approved)
        {
            Monitor monitor = new Monitor(watched, unpacked);
            monitor.ApprovedFiles.AddRange(approved.Length > 0 ? approved : new[] { ".zip" });
            return monitor;
        }

        /// <summary>
        /// Gives null instead of throwing when the file is absent, so tests can assert that nothing
        /// was unpacked.
        /// </summary>
        private string Unpacked(params string[] parts)
        {
            string path = Path.Combine(new[] { unpacked }.Concat(parts).ToArray());
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        [Fact]
        public void MonitorUnpacksZipTarGzIsoAndSplitFilesRaisingItsEvents()
        {
            work.Zip(Path.Combine(watched, "one.zip"), "zipped.txt", "zip");
            // The entry lies in a sub folder, so the tar's inner path must be kept.
            work.Archive(ArchiveType.Tar, CompressionType.GZip, Path.Combine(watched, "two.tar.gz"), Path.Combine("dir", "tarred.txt"), "tar");
            work.Iso(Path.Combine(watched, "three.iso"), "iso.txt", "iso");
            // Split leaves four.zip.001 and .002 and returns the whole zip's bytes; the check
            // below expects the volumes joined back into four.zip, not extracted.
            byte[] split = work.Split(work.Zip(Path.Combine(watched, "four.zip"), "split.txt", "split"));
            // Later volumes of sets whose first volume is missing: never taken on their own.
            Workspace.Write(Path.Combine(watched, "film.part2.rar"), "volume");
            Workspace.Write(Path.Combine(watched, "film.r00"), "volume");
            // A zip extension with garbage content, so it must end BROKEN.
            Workspace.Write(Path.Combine(watched, "broken.zip"), "not an archive at all");

            // .rar and .r00 are approved so that the lone later volumes are passed over by set
            // handling, not by extension.
            Monitor monitor = NewMonitor(".zip", ".gz", ".iso", ".001", ".rar", ".r00");
            monitor.DeleteFilesFromList = true;
            List<string> statuses = new List<string>();
            int listChanged = 0;
            List<CompressedFile> lastList = null;
            List<int> scanDone = new List<int>();
            // A later ListChanged may hand over the same file objects again, so Record is removed
            // before it is added; otherwise each status would be counted twice.
            monitor.ListChanged += list =>
            {
                listChanged++;
                lastList = list;
                foreach (CompressedFile file in list)
                {
                    file.statusChanged -= Record;
                    file.statusChanged += Record;
                }
            };
            monitor.ScanDone += (id, interval) => scanDone.Add(id);
            // The empty body is enough, because constructing the rounds waits for the first round.
            using (Workspace.Run(monitor))
            {
            }

            Assert.Equal("zip", Unpacked("zipped.txt"));
            Assert.Equal("tar", Unpacked("dir", "tarred.txt"));
            Assert.Equal("iso", Unpacked("iso.txt"));
            Assert.Equal(split, File.ReadAllBytes(Path.Combine(unpacked, "four.zip")));
            // Each archive must pass TESTING, UNPACKING and DONE exactly once, in that order; the
            // split set is reported under its first volume's name.
            foreach (string name in new[] { "one.zip", "two.tar.gz", "three.iso", "four.zip.001" })
                Assert.Equal(new[] { "TESTING", "UNPACKING", "DONE" }, statuses.Where(s => s.StartsWith(name + " ")).Select(s => s.Split(' ')[1]));
            Assert.DoesNotContain(statuses, s => s.StartsWith("film."));
            // Last is used because BROKEN can follow earlier statuses of the same file.
            Assert.Equal("BROKEN", statuses.Last(s => s.StartsWith("broken.zip ")).Split(' ')[1]);
            // With DeleteFilesFromList, DONE and BROKEN archives both leave the list, as Window1 drops their rows.
            Assert.Empty(lastList);
            Assert.True(listChanged >= 2);
            // One round ran, so ScanDone fired once, with this monitor's id.
            Assert.Equal(new[] { monitor.MonitorID }, scanDone);

            void Record(CompressedFile file)
            {
                // The lock protects against handlers firing on more than one thread.
                lock (statuses)
                    statuses.Add(file.Filename + " " + file.RarStatus);
            }
        }

        [Fact]
        public void HistoryUnpacksAnArchiveAgainOnAThreadOfItsOwn()
        {
            string tar = work.Archive(ArchiveType.Tar, CompressionType.None, work.Path("again.tar"), "again.txt", "again");
            HistoryItem item = new HistoryItem { Filename = "again.tar", RootDirectory = work.Folder, UnpackDirectory = unpacked };
            // FullFilename must be RootDirectory joined with Filename, the path Archive returned.
            Assert.Equal(tar, item.FullFilename);

            CompressedFile compFile = new CompressedFile(new FileInfo(item.FullFilename), item.UnpackDirectory, -1);
            Thread unpacking = new Thread(new Unpacker(compFile).UnpackAsync);
            unpacking.Start();
            // Join waits for the unpacking thread, so the status and files can be checked straight
            // after.
            unpacking.Join();

            Assert.Equal(CompressedFile.Status.DONE, compFile.RarStatus);
            Assert.Equal("again", Unpacked("again.txt"));
            // 5 is the byte length of "again", the only file in the archive.
            Assert.Equal(5, compFile.unpackedSize);
        }

        [Fact]
        public void PasswordsComeFromThePasswordFileAndBrokenArchivesEndBroken()
        {
            string encrypted = work.Path("encrypted.zip");
            // Copied so the test works on its own file in the workspace.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "encrypted.zip"), encrypted);
            CompressedFile withoutPassword = new CompressedFile(new FileInfo(encrypted), unpacked, -1);
            new Unpacker(withoutPassword).UnpackAsync();
            // Called synchronously; with no password file set, the run stops at MISSING_PASSWORD.
            Assert.Equal(CompressedFile.Status.MISSING_PASSWORD, withoutPassword.RarStatus);

            string passwords = work.Path("passwords.txt");
            File.WriteAllLines(passwords, new[] { "wrong", "secret", "other" });
            // customPasswordPath is static and shared by every CompressedFile, so finally resets
            // it and no later test tries these passwords.
            CompressedFile.customPasswordPath = passwords;
            CompressedFile withPassword = new CompressedFile(new FileInfo(encrypted), unpacked, -1);
            try
            {
                new Unpacker(withPassword).UnpackAsync();
            }
            finally
            {
                CompressedFile.customPasswordPath = null;
            }
            Assert.Equal(CompressedFile.Status.DONE, withPassword.RarStatus);
            // A wrong entry before the right one does not end the search, and the password that
            // opened the archive is stored in Password.
            Assert.Equal("secret", withPassword.Password);
            Assert.Equal("hidden", Unpacked("secret.txt"));

            File.WriteAllText(work.Path("broken.zip"), "not an archive at all");
            CompressedFile broken = new CompressedFile(new FileInfo(work.Path("broken.zip")), unpacked, -1);
            new Unpacker(broken).UnpackAsync();
            // The same garbage as in the monitor test, here through Unpacker alone.
            Assert.Equal(CompressedFile.Status.BROKEN, broken.RarStatus);
        }

        [Fact]
        public void SubFoldersAreScannedOnlyWhenAskedAndKeepTheirPathWithSubTree()
        {
            work.Zip(Path.Combine(watched, "season", "episode.zip"), "episode.txt", "episode");
            using (Workspace.Run(NewMonitor()))
            {
            }
            // The archive lies one level down in season, so a scan without UseSubFolderScan never
            // sees it.
            Assert.Null(Unpacked("episode.txt"));

            Monitor flat = NewMonitor();
            flat.UseSubFolderScan = true;
            using (Workspace.Run(flat))
            {
            }
            // UseSubFolderScan finds it, but its contents land directly in the unpacked folder.
            Assert.Equal("episode", Unpacked("episode.txt"));

            Monitor tree = NewMonitor();
            tree.UseSubFolderScan = true;
            tree.UseSubTree = true;
            tree.UseSeparateFolders = true;
            using (Workspace.Run(tree))
            {
            }
            // UseSubTree keeps the relative folder season, and UseSeparateFolders adds a folder
            // named after the archive without its extension.
            Assert.Equal("episode", Unpacked("season", "episode", "episode.txt"));
        }

        [Fact]
        public void ExistingFilesAreKeptUnlessOverwriteIsOn()
        {
            work.Zip(Path.Combine(watched, "a.zip"), "a.txt", "new");
            Workspace.Write(Path.Combine(unpacked, "a.txt"), "old");
            Monitor monitor = NewMonitor();
            using (Workspace.Rounds rounds = Workspace.Run(monitor))
            {
                Assert.Equal("old", Unpacked("a.txt"));
                monitor.UseOverwrite = true;
                // The first round left the old file alone, and resetFoundList is needed because
                // the archive already counts as found and would be skipped.
                monitor.resetFoundList();
                rounds.Again();
            }
            Assert.Equal("new", Unpacked("a.txt"));
        }

        [Fact]
        public void ArchivesInsideArchivesAreUnpackedWithUnpackSubFiles()
        {
            work.Zip(work.Path("outer", "inner.zip"), "deep.txt", "deep");
            // Packing the outer folder gives an outer.zip that holds inner.zip.
            Workspace.Pack(ArchiveType.Zip, CompressionType.Deflate, Path.Combine(watched, "outer.zip"), work.Path("outer"));
            Monitor monitor = NewMonitor();
            monitor.UnpackSubFiles = true;
            using (Workspace.Run(monitor))
            {
            }
            // UnpackSubFiles keeps inner.zip in the output and also unpacks it beside itself.
            Assert.True(File.Exists(Path.Combine(unpacked, "inner.zip")));
            Assert.Equal("deep", Unpacked("deep.txt"));
        }

        [Fact]
        public void DoneArchivesAreDeletedPermanentlyWithTheirVolumesOrWithTheirWholeSetInCustomMode()
        {
            string permanent = Path.Combine(watched, "permanent");
            string custom = Path.Combine(watched, "custom");
            // permanent holds a split set, film.zip.001 and .002; custom holds a plain zip with an
            // sfv beside it.
            work.Split(work.Zip(Path.Combine(permanent, "film.zip"), "film.txt", "film"));
            work.Zip(Path.Combine(custom, "film.zip"), "film.txt", "film");
            Workspace.Write(Path.Combine(custom, "film.sfv"), "checksums");
            foreach (string folder in new[] { permanent, custom })
            {
                Workspace.Write(Path.Combine(folder, "film.nfo"), "about the film");
                Workspace.Write(Path.Combine(folder, "other.txt"), "not of the set");
            }

            foreach (DeleteMode mode in new[] { DeleteMode.Permanent, DeleteMode.Custom })
            {
                // Each mode gets its own monitor on its own folder, and both write to the same
                // unpacked folder.
                Monitor monitor = new Monitor(mode == DeleteMode.Permanent ? permanent : custom, unpacked) { DeleteRarFiles = true, DeleteFileMode = mode };
                monitor.ApprovedFiles.AddRange(new[] { ".001", ".zip" });
                using (Workspace.Run(monitor))
                {
                }
            }

            // Permanent deletes both volumes but keeps the nfo and the unrelated file; Custom also
            // removes every file of the set's base name, sfv and nfo included.
            Assert.Equal(new[] { "film.nfo", "other.txt" }, Directory.GetFiles(permanent).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(new[] { "other.txt" }, Directory.GetFiles(custom).Select(Path.GetFileName));
        }

        [Fact]
        public void MediaFilesAreMovedAndWithUseMediaSizeOnlyTheLargeOnes()
        {
            // The large file is 2 MiB and the small one five bytes, so the limit set below
            // separates them.
            File.WriteAllBytes(Path.Combine(watched, "large.mkv"), new byte[2 * 1024 * 1024]);
            Workspace.Write(Path.Combine(watched, "small.mkv"), "small");
            Workspace.Write(Path.Combine(watched, "notes.txt"), "not media");
            Monitor monitor = NewMonitor();
            monitor.MoveMediaFiles = true;
            monitor.MediaFiles.Add(".mkv");
            monitor.UseMediaSize = true;
            monitor.MediaSize = 1;
            using (Workspace.Rounds rounds = Workspace.Run(monitor))
            {
                // Only the large file is moved in the first round; notes.txt has no media
                // extension and stays in the watched folder throughout.
                Assert.Equal(new[] { "large.mkv" }, Directory.GetFiles(unpacked).Select(Path.GetFileName));
                monitor.UseMediaSize = false;
                // With the size check off, the next round also moves small.mkv.
                rounds.Again();
            }
            Assert.Equal(new[] { "large.mkv", "small.mkv" }, Directory.GetFiles(unpacked).Select(Path.GetFileName).OrderBy(n => n));
            Assert.True(File.Exists(Path.Combine(watched, "notes.txt")));
        }

        [Fact]
        public void BannedFilesAreNeverTakenAgainAndResetFindsTheOthersAnew()
        {
            work.Zip(Path.Combine(watched, "banned.zip"), "banned.txt", "banned");
            work.Zip(Path.Combine(watched, "kept.zip"), "kept.txt", "kept");
            Monitor monitor = NewMonitor();
            List<CompressedFile> listed = null;
            monitor.ListChanged += list => listed = list;
            using (Workspace.Rounds rounds = Workspace.Run(monitor))
            {
                CompressedFile banned = listed.Single(f => f.Filename == "banned.zip");
                // The path is joined by hand with a backslash from the listed file's fields, and
                // the ban takes the file out of the list at once.
                monitor.banFile(banned.UnpackDirectory + "\\" + banned.Filename);
                Assert.Equal(new[] { "kept.zip" }, listed.Select(f => f.Filename));

                File.Delete(Path.Combine(unpacked, "banned.txt"));
                File.Delete(Path.Combine(unpacked, "kept.txt"));
                rounds.Again();
                // Both outputs were deleted, yet nothing is unpacked, because both archives still
                // count as found.
                Assert.Null(Unpacked("kept.txt"));

                monitor.resetFoundList();
                Assert.Empty(listed);
                // After resetFoundList empties the list, this round takes kept.zip again, but
                // never the banned archive.
                rounds.Again();
            }
            Assert.Equal("kept", Unpacked("kept.txt"));
            Assert.Null(Unpacked("banned.txt"));
        }

        [Fact]
        public void KeepAliveOffAndScanNowEndTheMonitorsThread()
        {
            Monitor monitor = NewMonitor();
            // With a 60-second interval the worker would wait long between rounds. Its private
            // thread must still end within ten seconds of Dispose setting KeepAlive off and
            // calling ScanNow, so ScanNow has to end the wait.
            monitor.TimeInterval = 60;
            Workspace.Run(monitor).Dispose();
            Thread worker = (Thread)typeof(Monitor).GetField("worker", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(monitor);
            Assert.True(worker.Join(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void ASavedAndLoadedMonitorKeepsItsIdUniqueAndDoesNotUnpackItsDoneArchiveAgain()
        {
            work.Zip(Path.Combine(watched, "done.zip"), "done.txt", "done");
            Monitor monitor = NewMonitor();
            monitor.MonitorID = 5000;
            using (Workspace.Run(monitor))
            {
            }
            File.Delete(Path.Combine(unpacked, "done.txt"));

            XmlSerializer serializer = new XmlSerializer(typeof(Monitor));
            StringWriter saved = new StringWriter();
            serializer.Serialize(saved, monitor);
            Monitor loaded = (Monitor)serializer.Deserialize(new StringReader(saved.ToString()));
            Assert.Equal(5000, loaded.MonitorID);
            // Loading a monitor with id 5000 must push the ids handed out afterwards above it.
            Assert.True(new Monitor().MonitorID > 5000);

            int listChanged = 0;
            loaded.ListChanged += list => listChanged++;
            using (Workspace.Run(loaded))
            {
            }
            // The loaded monitor raises no ListChanged and does not unpack done.zip again, even
            // though done.txt was deleted, so the XML round trip keeps its record of finished
            // archives.
            Assert.Equal(0, listChanged);
            Assert.Null(Unpacked("done.txt"));
        }

        [Fact]
        public void WithAnFtpHostTheUnpackedFilesArriveOnTheServer()
        {
            string name = Guid.NewGuid().ToString("N");
            work.Zip(Path.Combine(watched, name + ".zip"), Path.Combine(name, "sub", "file.txt"), "uploaded");
            Monitor monitor = NewMonitor();
            // A local FTP server on port 2121, whose files end up under the ftp-folder setting.
            monitor.FTPHost = new FtpHost("127.0.0.1", "unpackmonitor", "ftp-stub", 2121);
            using (Workspace.Run(monitor))
            {
            }
            // The folder path inside the archive is rebuilt on the server.
            Assert.Equal("uploaded", File.ReadAllText(Path.Combine(ConfigurationManager.AppSettings["ftp-folder"], name, "sub", "file.txt")));
            // Nothing stays in the local unpacked folder after the upload.
            Assert.Empty(Directory.GetFileSystemEntries(unpacked));
        }
    }
}
