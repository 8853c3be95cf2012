/*
 * Tests that settings, history and media types survive a save and a reload, that an old settings
 * file is reported once and rewritten, and that the web service turns HTTP requests into events.
 * Each test gets a fresh instance that points the process's current directory at a new Workspace
 * folder and restores it in Dispose, so all files land there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Configuration;
using FileHolder;
using NorleTec_Production.FTP;
using Xunit;
using Monitor = NorleTec.Monitor;

namespace UnpackMonitor.Tests
{
    /// <summary>
    /// The settings, history and media types files (in the current directory), and the remote
    /// web service.
    /// </summary>
    [Collection("CurrentDirectory")]
    public class ConfigurationTests : IDisposable
    {
        private readonly Workspace work = new Workspace();
        /// <summary>
        /// Captured before the constructor changes it, so that Dispose can restore it.
        /// </summary>
        private readonly string previousDirectory = Environment.CurrentDirectory;

        public ConfigurationTests()
        {
            // The current directory is process-wide, which is why the class sits in the
            // "CurrentDirectory" collection: xUnit runs tests of one collection one at a time.
            Environment.CurrentDirectory = work.Folder;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = previousDirectory;
            work.Dispose();
        }

        [Fact]
        public void SettingsComeBackWithTheirMonitorsAndFolderItems()
        {
            Settings settings = Settings.Singleton();
            Monitor monitor = new Monitor(work.Path("watched"), work.Path("unpacked")) { TimeInterval = 15, UseSubTree = true, DeleteFileMode = DeleteMode.Custom };
            monitor.ApprovedFiles.Add(".rar");
            monitor.DoneFiles.Add(work.Path("watched", "done.rar"));
            monitor.BannedFiles.Add(work.Path("watched", "banned.rar"));
            monitor.FTPHost = new FtpHost("ftp.example", "user", "password", 2121);
            settings.monitors = new List<Monitor> { monitor };
            settings.directories = new List<FolderViewItem> { new FolderViewItem(settings.StandardSettings.StandardMonitorSettings, 15, work.Path("watched"), monitor.MonitorID) };
            settings.StandardSettings.WebservicePort = 9123;
            settings.SaveChanges();

            // LoadSettings replaces the singleton, as the NotSame check shows, so the assertions
            // read a new object built from the file.
            settings.LoadSettings();
            Settings loaded = Settings.Singleton();
            Assert.NotSame(settings, loaded);
            Monitor back = loaded.monitors.Single();
            Assert.Equal(new object[] { monitor.MonitorID, monitor.Root, monitor.UnpackFolder, 15, true, DeleteMode.Custom, true },
                new object[] { back.MonitorID, back.Root, back.UnpackFolder, back.TimeInterval, back.UseSubTree, back.DeleteFileMode, back.KeepAlive });
            Assert.Equal(new[] { ".rar" }, back.ApprovedFiles);
            Assert.Equal(monitor.DoneFiles.Concat(monitor.BannedFiles), back.DoneFiles.Concat(back.BannedFiles));
            Assert.Equal(new object[] { "ftp.example", "user", "password", 2121 }, new object[] { back.FTPHost.Host, back.FTPHost.Username, back.FTPHost.Password, back.FTPHost.Port });
            FolderViewItem item = loaded.directories.Single();
            // The item's texts come from the standard monitor settings given to its constructor,
            // so it shows "Permanent" although the monitor uses DeleteMode.Custom.
            Assert.Equal(new object[] { work.Path("watched"), "15", "Permanent", "Off", monitor.MonitorID }, new object[] { item.Directory, item.ScanTime, item.Delete, item.MoveVideo, item.MonitorID });
            Assert.Equal(9123, loaded.StandardSettings.WebservicePort);
            Assert.Equal(Settings.CurrentVersion, loaded.Version);
        }

        [Fact]
        public void AnOldFileRaisesOldSettingsFileWithItsVersionAndIsSavedWithTheCurrentOne()
        {
            // 2.2.ToString() follows the current culture's decimal separator, the same as in the
            // assertion on the reported version.
            File.WriteAllText(Settings.FileName, "<?xml version=\"1.0\"?><Settings><Version>" + 2.2.ToString() + "</Version>"
                + "<historyItems><HistoryItem><Filename>old.rar</Filename><RarID>3</RarID></HistoryItem></historyItems>"
                + "<PasswordPath>passwords.txt</PasswordPath><UseSubTree>true</UseSubTree><StartInTray>true</StartInTray></Settings>");
            List<string> versions = new List<string>();
            Settings seen = null;
            // Grabs the singleton at the moment of the event, which holds the settings read from
            // the old file.
            Settings.OldSettings handler = version =>
            {
                versions.Add(version);
                seen = Settings.Singleton();
            };
            Settings.OldSettingsFile += handler;
            try
            {
                Settings.Singleton().LoadSettings();
                // Must not report again: only one version is expected, so the first load left a
                // file with the current version.
                Settings.Singleton().LoadSettings();
            }
            finally
            {
                // The event is static, so the handler is removed even on failure, or later tests
                // would still call it.
                Settings.OldSettingsFile -= handler;
            }

            Assert.Equal(new[] { 2.2.ToString() }, versions);
            Assert.Equal("old.rar", seen.historyItems.Single().Filename);
            Assert.Equal(new object[] { "passwords.txt", true, true }, new object[] { seen.PasswordPath, seen.UseSubTree, seen.StartInTray });
            Assert.NotNull(seen.StandardSettings.StandardMonitorSettings);
            Assert.Equal(Settings.CurrentVersion, Settings.Singleton().Version);
        }

        [Fact]
        public void HistoryAndMediaTypesComeBackFromTheirFiles()
        {
            // Forgotten first so that Singleton() reads the scratch folder instead of reusing an
            // earlier test's instance.
            Forget(typeof(History));
            Forget(typeof(MediaTypes));
            MediaTypes media = MediaTypes.Singleton();
            Assert.Contains(".mkv", media.mediaTypesList);
            Assert.Equal(media.mediaTypesList, media.customSelectedMedias);
            media.customSelectedMedias = new List<string> { ".mkv" };
            media.SaveChanges();
            History history = History.Singleton();
            Assert.Empty(history.historyList);
            history.historyList.Add(new HistoryItem { Filename = "a.rar", RootDirectory = "watched", Status = "Done", RarID = 4 });
            history.SaveChanges();

            // Forces the next Singleton() calls to read the files just saved.
            Forget(typeof(History));
            Forget(typeof(MediaTypes));
            Assert.Equal(new[] { ".mkv" }, MediaTypes.Singleton().customSelectedMedias);
            HistoryItem item = History.Singleton().historyList.Single();
            Assert.Equal(new object[] { "a.rar", "watched", "Done", 4 }, new object[] { item.Filename, item.RootDirectory, item.Status, item.RarID });
            Forget(typeof(History));
            Forget(typeof(MediaTypes));
        }

        private static void Forget(Type singleton)
        {
            // Nulls the private static field named "instance"; this relies on each singleton
            // keeping itself in a field of that name.
            singleton.GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        [Fact]
        public void TheWebServiceRaisesAnEventForEachRequestAndListsTheMonitors()
        {
            Settings settings = new Settings();
            settings.monitors.Add(new Monitor("/watched", "/unpacked") { MonitorID = 77 });
            RemoteService.EventHandler events = new RemoteService.EventHandler(settings);
            List<string> raised = new List<string>();
            events.PauseAllMonitorsEvent += () => raised.Add("pause all");
            events.StartAllPausedMonitorsEvent += () => raised.Add("start all");
            events.StartMonitorEvent += id => raised.Add("start " + (int)id);
            events.StopMonitorEvent += id => raised.Add("stop " + (int)id);
            events.AddNewMonitor += folders => raised.Add("add " + string.Join(",", (string[])folders));
            // Port 0 lets the system pick a free port; stopping at once frees it for the web
            // service.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            new RemoteService.RemoteServiceHandler(port, events).StartRemoteService();
            WebClient client = new WebClient();
            Func<string, string> get = request => client.DownloadString(string.Format("http://127.0.0.1:{0}/{1}", port, request));

            // "add?folder=/in&unpack=/out&time=5" raises the array {"/in", "/out", "5"}, joined
            // here as "add /in,/out,5".
            foreach (string request in new[] { "pauseall", "startall", "start?id=7", "stop?id=8", "add?folder=/in&unpack=/out&time=5" })
                get(request);
            Assert.Equal(new[] { "pause all", "start all", "start 7", "stop 8", "add /in,/out,5" }, raised);
            Assert.Equal("77\t/watched\t/unpacked", get("monitors"));

            // "start?id=seven" fails in int.Parse, "stop" lacks id, "explode" is unknown and
            // "add?folder=/in" lacks unpack; each becomes a 400, which WebClient throws as
            // WebException.
            foreach (string unreadable in new[] { "start?id=seven", "stop", "explode", "add?folder=/in" })
            {
                WebException refused = Assert.Throws<WebException>(() => get(unreadable));
                Assert.Equal(HttpStatusCode.BadRequest, ((HttpWebResponse)refused.Response).StatusCode);
            }
            // Still five: each failing argument is evaluated before Raise is called, so no event
            // fires.
            Assert.Equal(5, raised.Count);
        }
    }
}
