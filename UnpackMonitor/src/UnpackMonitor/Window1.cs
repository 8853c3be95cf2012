using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Threading;
using Microsoft.Win32;

using NorleTec;
using Serializer;
using FileHolder;
using UnpackMonitor.Windows;
using UnpackMonitor.Constants;
using Configuration;
using Monitor = NorleTec.Monitor;
using Settings = Configuration.Settings;


namespace UnpackMonitor
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Window
    {
        /// <summary>
        /// Tray icon helper: MainWindow_StateChanged starts it when the window is minimized, and
        /// SysTrayApp_TrayDoubleClick disposes of it when the window is restored.
        /// </summary>
        private SysTrayApp tray = new SysTrayApp();
        /// <summary>
        /// Parameterless delegate used to wrap lambdas for Dispatcher.BeginInvoke, so that work
        /// triggered on monitor, updater, watcher or remote-service threads touches the bound
        /// collections and controls only on the UI thread.
        /// </summary>
        private delegate void UseMainThread();
        /// <summary>
        /// Live monitors. Entries are found by MonitorID, because a saved monitor whose folders are
        /// missing at startup is not loaded, so its index here can differ from its row index in
        /// folderCollection.
        /// </summary>
        private List<Monitor> monitorCollection = new List<Monitor>();
        /// <summary>
        /// After Window_Loaded this is the same list object as _history.historyList, so entries
        /// added by item_statusChanged reach the history store before each SaveChanges call.
        /// </summary>
        private List<HistoryItem> historyItems = new List<HistoryItem>();
        private Settings _config;
        private Configuration.History _history;
        private MediaTypes _mediaTypes;
        /// <summary>
        /// Rows bound to FolderView; each carries the MonitorID of the monitor it shows, plus
        /// display-only On/Off strings and the next-scan time.
        /// </summary>
        private ObservableCollection<FolderViewItem> folderCollection = new ObservableCollection<FolderViewItem>();
        /// <summary>
        /// Rows bound to RarfilesView. Window1_ListChanged rebuilds it completely, and
        /// item_statusChanged updates or removes single rows by RarFileID.
        /// </summary>
        private ObservableCollection<RarFileViewItem> fileCollection = new ObservableCollection<RarFileViewItem>();
        /// <summary>
        /// Folder to monitor, taken from the command line or from addMonitor.txt; an empty string
        /// means none was given, and IsProcessRunning checks for that.
        /// </summary>
        private string addMonitorFolderAtStartup = "";
        private string addUnpackFolderAtStartup = "";
        /// <summary>
        /// Static fields are initialized before instance fields, so fileWatcherPath already holds
        /// c:\ here. Subdirectories are not watched by default, so only files created directly in
        /// that folder raise Created.
        /// </summary>
        private FileSystemWatcher fileWatcher = new FileSystemWatcher(fileWatcherPath);
        /// <summary>
        /// Cleared by NotifyUserOnUpdate when the user declines; Window1_Closing starts the
        /// downloaded installer only while this is true.
        /// </summary>
        public bool runUpdate = true;
        private MySqlHandler mySql;


        /// <summary>
        /// Both the watched folder and the folder where addMonitor.txt is written and read, so the
        /// instance hand-off needs the writer and the reader to use the same value.
        /// </summary>
        private static string fileWatcherPath = @"c:\";
        private static string updateLocation = ConstantStrings.UpdateLocation;

        /// <summary>
        /// Builds the XAML tree, then blocks the UI thread for 1.5 seconds before the window can be
        /// shown.
        /// </summary>
        public Window1()
        {
            InitializeComponent();
            Thread.Sleep(1500);
        }

        /// <summary>
        /// The order matters. The command line is read before the single-instance check, so a
        /// second instance can hand its folders over. The settings-migration handler is attached
        /// before settings load. Saved monitors are restored before the startup folder is queued,
        /// and the watcher starts only after the collections are bound.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            System.Windows.Application.Current.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(Current_DispatcherUnhandledException);
            // Index 0 is the executable path, so the monitor folder is args[1] and the unpack
            // folder is args[2]. With fewer than three entries both stay empty.
            string[] args = Environment.GetCommandLineArgs();

            if (args != null)
            {
                if (args.Count() > 2)
                {
                    addMonitorFolderAtStartup = args[1];
                    addUnpackFolderAtStartup = args[2];

                    // If only one of the two folders exists, it is used for both. For example, an
                    // existing D:\dl with a missing unpack folder gives D:\dl and D:\dl. If
                    // neither exists, both values are kept and addDirectoryFromArg later ignores
                    // them.
                    if (Directory.Exists(addMonitorFolderAtStartup))
                    {
                        if (!Directory.Exists(addUnpackFolderAtStartup))
                            addUnpackFolderAtStartup = addMonitorFolderAtStartup;
                    }
                    else if (Directory.Exists(addUnpackFolderAtStartup))
                    {
                        if (!Directory.Exists(addMonitorFolderAtStartup))
                            addMonitorFolderAtStartup = addUnpackFolderAtStartup;
                    }
                }
            }

            // Runs before any settings are loaded, so an instance that finds another running one
            // writes the hand-off file and closes before it reads or changes the settings.
            IsProcessRunning();

            _history = Configuration.History.Singleton();

            // A missing history list is replaced by an empty one, so the later Add calls and the
            // assignment to historyItems get a usable list.
            _history.historyList = _history.historyList ?? new List<HistoryItem>();

            _mediaTypes = MediaTypes.Singleton();
            // Subscribed before Singleton and LoadSettings so that _config_OldSettingsFile can
            // migrate an older settings layout while it is being loaded.
            Settings.OldSettingsFile += _config_OldSettingsFile;
            _config = Settings.Singleton();
            _config.LoadSettings();
            _config = Settings.Singleton();

            // Restores the saved monitors synchronously. addDirectoryFromArg only queues its work,
            // so a startup folder is added after this handler returns, with scan time 10.
            configurate();
            addDirectoryFromArg(addMonitorFolderAtStartup, addUnpackFolderAtStartup, 10);

            // The views are bound to the collections themselves, so Add, Remove and Clear on them
            // update the lists on screen.
            RarfilesView.DataContext = fileCollection;
            FolderView.DataContext = folderCollection;
            // Shares the history store's list instead of copying it (see the field comment).
            historyItems = _history.historyList;

            // Starts the background update loop only when automatic install is on; Updates_Click
            // can start it by hand.
            if (_config.StandardSettings.AutoInstallUpdate)
            {
                if (_config.StandardSettings.StandardMonitorSettings.UseDeveloperLog)
                    ErrorLogger.noteError("Starting auto updater thread", ErrorLogger.LogType.SYSTEM, _config.StandardSettings.StandardMonitorSettings.StoreInformationInDb);

                checkForUpdate();
            }

            // SysTrayApp's events are reached through the type name, so they are static and are
            // subscribed once here for the life of the window.
            Closing += new System.ComponentModel.CancelEventHandler(Window1_Closing);
            StateChanged += MainWindow_StateChanged;
            SysTrayApp.TrayDoubleClick += SysTrayApp_TrayDoubleClick;
            SysTrayApp.TrayExit += SysTrayApp_TrayExit;
            SysTrayApp.PauseAllDirectories += SysTrayApp_PauseAllDirectories;
            SysTrayApp.ResumeAllPausedDirectories += SysTrayApp_ResumeAllPausedDirectories;

            // The handler is attached before EnableRaisingEvents is set, so no Created event is
            // raised without a handler.
            fileWatcher.Created += new FileSystemEventHandler(fileWatcher_Created);
            fileWatcher.EnableRaisingEvents = true;

            // StateChanged is already subscribed at this point, so setting Minimized runs
            // MainWindow_StateChanged, which hides the window and shows the tray icon.
            if (_config.StandardSettings.TrayStartupState)
            {
                WindowState = System.Windows.WindowState.Minimized;
            }

            // customPasswordPath is static on CompressedFile, so one password path applies to
            // every monitor's archives.
            if (_config.StandardSettings.UsePasswordFiles)
                CompressedFile.customPasswordPath = _config.StandardSettings.StandardMonitorSettings.PasswordPath;

            // A leftover installer from an earlier run is removed at start. Because of this, an
            // update.exe seen in Window1_Closing can only have been downloaded during the current
            // run.
            if (File.Exists(@"c:\update.exe"))
                File.Delete(@"c:\update.exe");


            // With disabled checked, completeJob does nothing when the file list empties; the
            // other three boxes choose close, shutdown or restart.
            disabled.IsChecked = true; // default checked
            // Created before Registered, which writes through this handler.
            mySql = new MySqlHandler(ConstantStrings.ConnectionString);

            // Registered checks the registry again itself, so a registry value of "true" stops a
            // second registration even when the settings flag is false.
            if (_config.StandardSettings.Registered == false)
                Registered();

            if (_config.StandardSettings.EnableWebservice)
                StartRemoteService();
        }

        /// <summary>
        /// Creates the remote-service event source from the current settings and routes its five
        /// events to handlers that queue work on the UI thread, then starts listening on the
        /// configured port.
        /// </summary>
        private void StartRemoteService()
        {
            RemoteService.EventHandler eHandler = new RemoteService.EventHandler(_config);

            eHandler.PauseAllMonitorsEvent += eventhandler_PauseAllMonitorsEvent;
            eHandler.StartAllPausedMonitorsEvent += eventhandler_StartAllPausedMonitorsEvent;
            eHandler.StartMonitorEvent += eventhandler_StartMonitorEvent;
            eHandler.StopMonitorEvent += eventhandler_StopMonitorEvent;
            eHandler.AddNewMonitor += eventhandler_AddNewMonitor;

            RemoteService.RemoteServiceHandler serviceHandler = new RemoteService.RemoteServiceHandler(_config.StandardSettings.WebservicePort, eHandler);

            serviceHandler.StartRemoteService();
        }

        /// <summary>
        /// e must be a string array of monitor folder, unpack folder and scan time text. Scan time
        /// falls back to 10 when the text does not parse: "30" gives 30, "abc" gives 10.
        /// </summary>
        private void eventhandler_AddNewMonitor(object e)
        {
            UseMainThread uiHandler = new UseMainThread(() =>
            {
                string[] monitorPathes = (string[])e;

                int scanTime = 10;
                int value = 0;

                if (int.TryParse(monitorPathes[2], out value))
                    scanTime = value;

                addDirectoryFromArg(monitorPathes[0], monitorPathes[1], scanTime);
            });

            // addDirectoryFromArg queues its own work on the dispatcher again, so the monitor is
            // created by a second queued item after this one runs.
            Dispatcher.BeginInvoke(uiHandler);
        }

        /// <summary>
        /// e must be a boxed int monitor id. Only a running monitor (KeepAlive true) is stopped,
        /// and the matching folder rows then show "Stopped".
        /// </summary>
        private void eventhandler_StopMonitorEvent(object e)
        {
            UseMainThread uiHandler = new UseMainThread(() =>
            {
                int id = (int)e;

                foreach (Monitor m in monitorCollection)
                {
                    if (m.MonitorID == id)
                    {
                        if (m.KeepAlive)
                        {
                            m.KeepAlive = false;
                            // ScanNow follows the clearing of KeepAlive, the same pair that every
                            // stop path in this window uses.
                            m.ScanNow();

                            foreach (var item in folderCollection)
                            {
                                if (item.MonitorID == m.MonitorID)
                                    item.MonitorStatus = "Stopped";
                            }
                        }
                    }
                }
            });

            Dispatcher.BeginInvoke(uiHandler);
        }

        /// <summary>
        /// e must be a boxed int monitor id. Only a monitor that is not running is started; it gets
        /// the current logging setting, and its folder rows show "Running".
        /// </summary>
        private void eventhandler_StartMonitorEvent(object e)
        {
            UseMainThread uiHandler = new UseMainThread(() =>
            {
                int id = (int)e;

                foreach (Monitor m in monitorCollection)
                {
                    if (m.MonitorID == id && !m.KeepAlive)
                    {
                        m.KeepAlive = true;
                        m.ScanDone += Window1_ScanDone;
                        m.ListChanged += Window1_ListChanged;
                        m.UseLogging = _config.StandardSettings.StandardMonitorSettings.UseLogging;
                        m.Start();

                        foreach (var item in folderCollection)
                        {
                            if (item.MonitorID == m.MonitorID)
                                item.MonitorStatus = "Running";
                        }
                    }
                }
            });

            Dispatcher.BeginInvoke(uiHandler);
        }

        /// <summary>
        /// Reuses the start button handler, which starts every monitor and does not read sender or
        /// args, so null is passed for both.
        /// </summary>
        private void eventhandler_StartAllPausedMonitorsEvent()
        {
            UseMainThread uiHandler = new UseMainThread(() =>
            {
                StartUnpack_Click(null, null);
            });

            Dispatcher.BeginInvoke(uiHandler);
        }

        /// <summary>
        /// Reuses the stop button handler, which stops every monitor and does not read sender or
        /// args.
        /// </summary>
        private void eventhandler_PauseAllMonitorsEvent()
        {
            UseMainThread uiHandler = new UseMainThread(()=>
                {
                    StopUnpack_Click(null, null);
                });

            Dispatcher.BeginInvoke(uiHandler);
        }

        /// <summary>
        /// Marks any exception that reaches the dispatcher as handled, so the application keeps
        /// running after logging message and stack trace.
        /// </summary>
        void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            ErrorLogger.noteError("Global: " + e.Exception.Message, ErrorLogger.LogType.SYSTEM, false);
            ErrorLogger.noteError("Global: " + e.Exception.StackTrace, ErrorLogger.LogType.SYSTEM, false);
            e.Handled = true;

            // Both calls only queue their work, so the pause-all pass runs first and the
            // resume-all pass right after it, in queue order.
            SysTrayApp_PauseAllDirectories();
            SysTrayApp_ResumeAllPausedDirectories();
        }

        /// <summary>
        /// Runs on a watcher thread for any file created in c:\, so the process scan below runs
        /// before the name check, even for unrelated files.
        /// </summary>
        void fileWatcher_Created(object sender, FileSystemEventArgs e)
        {
            Process[] allProcesses = Process.GetProcesses();
            int pid = Process.GetCurrentProcess().Id;

            for (int i = 0; i < allProcesses.Count(); i++)
            {
                // Waits up to one second for the first other process named "Unpack Monitor", which
                // gives a second instance that has just written the hand-off file time to close.
                if (allProcesses[i].ProcessName == "Unpack Monitor" && allProcesses[i].Id != pid)
                {
                    allProcesses[i].WaitForExit(1000);
                    break;
                }
            }


            if (e.Name == "addMonitor.txt")
            {
                // The read uses fileWatcherPath and the delete a literal path; they name the same
                // file only while fileWatcherPath is c:\. Line one is the monitor folder and line
                // two the unpack folder.
                StreamReader srAddInfo = File.OpenText(fileWatcherPath + "addMonitor.txt");
                addMonitorFolderAtStartup = srAddInfo.ReadLine();
                addUnpackFolderAtStartup = srAddInfo.ReadLine();
                srAddInfo.Close();
                File.Delete(@"c:\addMonitor.txt");

                // Runs off the UI thread and only queues the add. If either folder is empty or
                // missing, nothing is added.
                addDirectoryFromArg(addMonitorFolderAtStartup, addUnpackFolderAtStartup, 10);
            }
        }

        /// <summary>
        /// Looks for another process named "Unpack Monitor". If one is found and no startup folders
        /// are known, this window closes. Otherwise the folders are written to the hand-off file in
        /// c:\, which the running instance reads through its watcher, and this window closes.
        /// </summary>
        public void IsProcessRunning()
        {
            bool handingOver = false;
            try
            {
                Process[] allProcesses = Process.GetProcesses();
                int pid = Process.GetCurrentProcess().Id;

                for (int i = 0; i < allProcesses.Count(); i++)
                {
                    if (allProcesses[i].ProcessName == "Unpack Monitor" && allProcesses[i].Id != pid)
                    {
                        if (string.IsNullOrEmpty(addMonitorFolderAtStartup) || string.IsNullOrEmpty(addUnpackFolderAtStartup))
                        {
                            Close();
                        }
                        else
                            handingOver = true;

                        fileWatcher.Created -= fileWatcher_Created;
                        // Empty folder values are written too when no folders were given; the
                        // receiving instance's addDirectoryFromArg ignores empty paths.
                        StreamWriter swAddInfo = File.CreateText(fileWatcherPath + "addMonitor.txt");

                        swAddInfo.WriteLine(addMonitorFolderAtStartup);
                        swAddInfo.WriteLine(addUnpackFolderAtStartup);
                        swAddInfo.Close();

                        Close();
                    }
                }
            }
            catch (System.Exception ex)
            { 
                // Noted; when the hand-over of the folders failed, this second instance still closes, so
                // that two do not unpack the same folders and overwrite each other's settings.
                ErrorLogger.noteError("Window1.IsProcessRunning: " + ex.Message, ErrorLogger.LogType.SYSTEM, false);
                if (handingOver)
                    Close();
            }
        }

        /// <summary>
        /// Marks the user as registered in HKCU\SOFTWARE\UnpackMonitor and records a "Registered"
        /// row with the version. This happens when neither the settings nor the registry show a
        /// registration, or when the registry value is "false". The flag is set in memory only, and
        /// Window1_Closing saves it.
        /// </summary>
        public void Registered()
        {
            try
            {
                string host = Dns.GetHostName();
                // Opened writable so the second branch can change the value. A null result means
                // the key does not exist yet.
                RegistryKey reg = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\UnpackMonitor", true);

                if (!_config.StandardSettings.Registered && reg == null)
                {
                    if (_config.StandardSettings.StandardMonitorSettings.UseDeveloperLog)
                        ErrorLogger.noteError("Register user", ErrorLogger.LogType.SYSTEM, _config.StandardSettings.StandardMonitorSettings.StoreInformationInDb);

                    // An empty address list throws here and ends in the catch, so nothing is
                    // written to the registry or the database.
                    string ip = Dns.GetHostEntry(host).AddressList[0].ToString();
                    RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\UnpackMonitor");
                    key.SetValue("Registered", "true");
                    _config.StandardSettings.Registered = true;
                    // Only the version goes through EscapeSql; the timestamp uses the local time
                    // in the current culture's format.
                    mySql.ExecuteQuery(string.Format("INSERT UserRegistration SET timestamp = '{0}', status = '{1}', version = '{2}'", DateTime.Now.ToString(), "Registered", EscapeSql(_config.Version)));
                }
                else if (reg != null && (string)reg.GetValue("Registered") == "false")
                {
                    string ip = Dns.GetHostEntry(host).AddressList[0].ToString();
                    reg.SetValue("Registered", "true");
                    _config.StandardSettings.Registered = true;
                    mySql.ExecuteQuery(string.Format("INSERT UserRegistration SET timestamp = '{0}', status = '{1}', version = '{2}'", DateTime.Now.ToString(), "Registered", EscapeSql(_config.Version)));
                }
            }
            catch (System.Exception ex)
            {
                ErrorLogger.noteError("Error occured then trying to register user, error: " + ex.Message, ErrorLogger.LogType.SYSTEM, _config.StandardSettings.StandardMonitorSettings.StoreInformationInDb);
            }

        }

        /// <summary>
        /// Migrates settings saved by an older version, given its version string. The checks add
        /// up: "1.2" runs all three blocks, "2.5" runs only the last one, and a string that does
        /// not parse changes nothing.
        /// </summary>
        private void _config_OldSettingsFile(string version)
        {
            double ver = -1;
            // Can run while the settings singleton is still loading, before Window_Loaded has
            // assigned _config, so it fetches the instance itself.
            _config = Settings.Singleton();

            if (double.TryParse(version, out ver))
            {
                // History used to live inside the settings. It moves to the history store, which
                // is saved first, and is then removed from the settings.
                if (ver <= 1.21 && _config.historyItems != null)
                {
                    _history.historyList = _config.historyItems;
                    _history.SaveChanges();
                    _config.historyItems = null;
                    _config.SaveChanges();
                }


                // Each saved monitor gets the four default archive extensions appended to its
                // approved list, which is created when missing.
                if (ver <= 2.2)
                {
                    foreach (Monitor m in _config.monitors)
                    {
                        if (m.ApprovedFiles == null)
                            m.ApprovedFiles = new List<string>();

                        m.ApprovedFiles.Add(".rar");
                        m.ApprovedFiles.Add(".r00");
                        m.ApprovedFiles.Add(".zip");
                        m.ApprovedFiles.Add(".7z");
                    }
                }

                // Copies the flat fields of the older layout into the nested StandardSettings and
                // StandardMonitorSettings objects. UpdateAtStartUp is set false and UpdateOnExit
                // true whatever the old values were.
                if (ver <= 2.6)
                {
                    StandardSettings stdSettings = new StandardSettings();
                    stdSettings.StandardMonitorSettings = new StandardMonitorSettings();
                    stdSettings.StandardMonitorSettings.CustomDeleteFiles = _config.CustomDeleteFiles;
                    stdSettings.StandardMonitorSettings.DeleteRarFileFromListAfterUnpacking = _config.DeleteRarFileFromListAfterUnpacking;
                    stdSettings.StandardMonitorSettings.DeleteRarFromHarddisk = _config.DeleteRarFromHarddisk;
                    stdSettings.StandardMonitorSettings.MoveToRecycleBin = _config.MoveToRecycleBin;
                    stdSettings.StandardMonitorSettings.MoveVideoFiles = _config.MoveVideoFiles;
                    stdSettings.StandardMonitorSettings.PasswordPath = _config.PasswordPath;
                    stdSettings.StandardMonitorSettings.PermanentDeleteFiles = _config.PermanentDeleteFiles;
                    stdSettings.StandardMonitorSettings.SizeLimit = _config.SizeLimit;
                    stdSettings.StandardMonitorSettings.StartUnpackingAutomatic = _config.StartUnpackingAutomatic;
                    stdSettings.StandardMonitorSettings.StoreInformationInDb = _config.StoreInformationInDb;
                    stdSettings.StandardMonitorSettings.UnpackSubFolders = _config.UnpackSubFolders;
                    stdSettings.StandardMonitorSettings.UseDeveloperLog = _config.UseDeveloperLog;
                    stdSettings.StandardMonitorSettings.UseLogging = _config.UseLogging;
                    stdSettings.StandardMonitorSettings.UseOverWrite = _config.UseOverWrite;
                    stdSettings.StandardMonitorSettings.UseSubFolderScan = _config.UseSubFolderScan;
                    stdSettings.StandardMonitorSettings.UseSubTree = _config.UseSubTree;

                    stdSettings.AutoInstallUpdate = _config.AutoUpdate;
                    stdSettings.EnableShellExtension = _config.EnableShellExtension;
                    stdSettings.NotifyOnUpdate = _config.NotifyOnUpdate;
                    stdSettings.Registered = _config.Registered;
                    stdSettings.TrayStartupState = _config.StartInTray;
                    stdSettings.UpdateAtStartUp = false;
                    stdSettings.UpdateOnExit = true;
                    stdSettings.UsePasswordFiles = _config.UsePasswordFiles;
                    stdSettings.WindowsStartupState = _config.StartApplicationOnWindowsStartup;

                    _config.StandardSettings = stdSettings;
                    _config.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Saves copies of the live monitor list, folder rows and history, then starts any
        /// installer downloaded in this run with the update location as its argument, unless the
        /// user declined it.
        /// </summary>
        void Window1_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            _config.monitors = monitorCollection.ToList();
            _config.directories = folderCollection.ToList();
            _config.SaveChanges();

            _history.historyList = historyItems.ToList();
            _history.SaveChanges();

            if (File.Exists(@"c:\update.exe") && runUpdate)
            {
                Process.Start(@"c:\update.exe", updateLocation);
            }
        }

        /*
         * configurate sets up the monitors and starts them if their directories exist.
         * 
         */
        public void configurate()
        {
            try
            {
                // Only monitors whose root and unpack folders both exist are started and kept.
                // Because Closing and the add/delete handlers overwrite _config.monitors with
                // monitorCollection, skipped monitors drop out of the settings at the next save.
                foreach (Monitor item in _config.monitors) // from settings file the list of monitors are loaded
                {
                    if (Directory.Exists(item.Root) && Directory.Exists(item.UnpackFolder))
                    {
                        item.Loaded = true;
                        item.SaveInformationInDb = _config.StandardSettings.StandardMonitorSettings.StoreInformationInDb;
                        item.ScanDone += Window1_ScanDone;
                        item.ListChanged += Window1_ListChanged;
                        item.Start(); // they are then started

                        monitorCollection.Add(item); // added to list
                    }
                }

                foreach (FolderViewItem item in _config.directories)
                {
                    // Folder rows whose directory is missing are dropped in the same way. Kept
                    // rows show " - " until their monitor reports a finished scan.
                    if (Directory.Exists(item.Directory))
                    {
                        item.NextScan = " - ";
                        folderCollection.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                // One failing item ends the whole restore; monitors already started keep running,
                // and the error is logged only with the developer log on.
                if (_config.StandardSettings.StandardMonitorSettings.UseDeveloperLog)
                    ErrorLogger.noteError("Error while configuration and starting monitors. Error: " + ex.Message, ErrorLogger.LogType.SYSTEM, _config.StandardSettings.StandardMonitorSettings.StoreInformationInDb);
            }
        }

        /*
         * Makes a new thread that checks if new version is avaible
         */
        public void checkForUpdate()
        {
            // Each call starts another background thread running the endless update loop, so every
            // click on Updates adds a loop. Background threads do not keep the process alive after
            // the window closes.
            Thread update = new Thread(updateHandler);
            update.Name = "updater";
            update.IsBackground = true;
            update.Start();
        }

        /*
         * Checks if new version is avaible, if is then triggers downlaod update call
         */
        public void updateHandler()
        {

            // One WebClient is reused for every hourly check of this thread.
            WebClient webclient = new WebClient();
            int timer = 1; // every hours
            while (true)
            {
                // The sentinels -1 and -2 are what the error log shows when parsing was never
                // reached.
                double updateVersion = -1;
                double currentVersion = -2;
                string versionStringServer = "";
                Stream stream = null;

                try
                {
                    stream = webclient.OpenRead(string.Format("{0}/version.txt", updateLocation));

                    StreamReader reader = new StreamReader(stream);

                    versionStringServer = reader.ReadLine();

                    // The first line of version.txt and the local version are compared as doubles.
                    // Server "2.8" against local "2.7" starts a download; an equal or lower number
                    // shows "None". If either fails to parse, the status is left as it is.
                    if (double.TryParse(versionStringServer, out updateVersion) && double.TryParse(_config.Version, out currentVersion))
                    {
                        if (updateVersion > currentVersion)
                            downloadUpdate(); // if is new updated, then download
                        else // vice versa, then show message none
                            this.Dispatcher.BeginInvoke(new UseMainThread(() => { updateStatus.Text = "None"; }));
                    }

                    reader.Close();
                }
                catch (Exception ex)
                {
                    // Failures are logged only with logging on: message and parsed values with the
                    // developer log, otherwise a short user-level note.
                    if (_config.StandardSettings.StandardMonitorSettings.UseLogging)
                    {
                        if (_config.StandardSettings.StandardMonitorSettings.UseDeveloperLog)
                        {
                            ErrorLogger.noteError("Window1.updateHandler: " + ex.Message, ErrorLogger.LogType.SYSTEM, _config.StandardSettings.StandardMonitorSettings.StoreInformationInDb);

                            ErrorLogger.noteError(string.Format("UpdateVersionS: {0}, UpdateVersionD: {1} CurrentVersion: {2}", versionStringServer, updateVersion.ToString(), currentVersion.ToString()), ErrorLogger.LogType.SYSTEM, _config.StandardSettings.StandardMonitorSettings.StoreInformationInDb);
                        }
                        else
                        {
                            ErrorLogger.noteError("Not able to connect to server", ErrorLogger.LogType.USER, _config.StandardSettings.StandardMonitorSettings.StoreInformationInDb);
                        }
                    }
                }
                finally
                {
                    // The response is closed also when reading it failed.
                    if (stream != null)
                        stream.Close();
                }

                // 3600000 ms is one hour, multiplied by timer (1), so the next check comes an hour
                // after this one ends.
                Thread.Sleep(3600000 * timer);
            }
        }

        /*
        * Downloads updates, and triggers the Shutdown call that saves all settings as well as starts update
        */
        public void downloadUpdate()
        {
            try
            {
                // The status text is a control, so it is changed through the dispatcher rather
                // than from this thread.
                this.Dispatcher.BeginInvoke(new UseMainThread(() => { updateStatus.Text = "New version"; }));

                StreamWriter sw = File.CreateText(@"c:\installLocation.txt");

                sw.WriteLine(Environment.CurrentDirectory);

                sw.Close();

                WebClient webclient = new WebClient();

                webclient.DownloadFile(string.Format("{0}/Update.exe", updateLocation), @"c:\update.exe");

                // With notification off, the update is recorded and the window closes without
                // asking; the close saves everything and starts the installer.
                if (!_config.StandardSettings.NotifyOnUpdate)
                {
                    MySqlHandler mySql = new MySqlHandler(ConstantStrings.ConnectionString);

                    mySql.ExecuteQuery(string.Format("INSERT UserRegistration SET timestamp = '{0}', status = '{1}', version = '{2}'", DateTime.Now.ToString(), "Updated", EscapeSql(_config.Version)));
                    Shutdown();
                }
                else
                    NotifyUserOnUpdate();
            }
            catch (System.Exception ex)
            {
                // Download or write failures are only logged, and the hourly loop in updateHandler
                // goes on.
                if (_config.StandardSettings.StandardMonitorSettings.UseLogging)
                {
                    if (_config.StandardSettings.StandardMonitorSettings.UseDeveloperLog)
                    {
                        ErrorLogger.noteError("Window1.downloadUpdate: " + ex.Message, ErrorLogger.LogType.SYSTEM, _config.StandardSettings.StandardMonitorSettings.StoreInformationInDb);
                    }
                    else
                    {
                        ErrorLogger.noteError("Unable to download update", ErrorLogger.LogType.USER, _config.StandardSettings.StandardMonitorSettings.StoreInformationInDb);
                    }
                }
            }
        }

        /// <summary>
        /// Queues Close on the dispatcher so the updater thread can close the window; the close
        /// then runs Window1_Closing.
        /// </summary>
        public void Shutdown()
        {
            UseMainThread shutdownHandler = new UseMainThread(Close);
            Dispatcher.BeginInvoke(shutdownHandler);
        }

        /// <summary>
        /// Called on the updater thread, so the message box is modal to that thread. Yes records
        /// "Updated" and closes. No clears runUpdate, so the downloaded file is not started and is
        /// deleted at the next start.
        /// </summary>
        public void NotifyUserOnUpdate()
        {
            if (System.Windows.MessageBox.Show("A new version is available, do you wish to update?", "Update", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                MySqlHandler mySql = new MySqlHandler(ConstantStrings.ConnectionString);
                mySql.ExecuteQuery(string.Format("INSERT UserRegistration SET timestamp = '{0}', status = '{1}', version = '{2}'", DateTime.Now.ToString(), "Updated", EscapeSql(_config.Version)));

                Shutdown();
            }
            else
            {
                runUpdate = false;
            }
        }

        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            try
            {
                // Only minimizing hides the window to the tray; other state changes are ignored
                // here.
                if (WindowState == WindowState.Minimized)
                {
                    Hide();
                    tray.run("Unpack Monitor");
                }
            }
            catch (Exception ex)
            {
                Show(); // no tray icon to bring the window back from, so it stays in the taskbar
                if (_config.StandardSettings.StandardMonitorSettings.UseLogging)
                {
                    if (_config.StandardSettings.StandardMonitorSettings.UseDeveloperLog)
                    {
                        ErrorLogger.noteError("Window1.MainWindow_StateChanged: " + ex.Message, ErrorLogger.LogType.SYSTEM, _config.StandardSettings.StandardMonitorSettings.StoreInformationInDb);
                    }
                }
            }
        }

        /// <summary>
        /// The tray menu's exit goes through the normal Close, so Window1_Closing still saves
        /// everything.
        /// </summary>
        private void SysTrayApp_TrayExit()
        {
            Close();
        }

        /// <summary>
        /// Restores the window from the tray and removes the tray icon; MainWindow_StateChanged
        /// creates it again at the next minimize.
        /// </summary>
        private void SysTrayApp_TrayDoubleClick()
        {
            Show();
            WindowState = WindowState.Normal;
            tray.TrayDispose(true);
            SysTrayApp.TrayDoubleClick -= SysTrayApp_TrayDoubleClick;
            SysTrayApp.TrayDoubleClick += SysTrayApp_TrayDoubleClick;
        }

        /// <summary>
        /// StartUnpack_Click acts on every monitor and ignores the selection, so each pass starts
        /// them all. With three folder rows all monitors are started three times; with no rows
        /// nothing is started, even if monitors exist.
        /// </summary>
        void SysTrayApp_ResumeAllPausedDirectories()
        {
            UseMainThread startUnpackThread = new UseMainThread(() =>
            {
                for (int i = 0; i < FolderView.Items.Count; i++)
                {
                    FolderView.SelectedIndex = 0;
                    StartUnpack_Click(null, null);
                }
            });

            Dispatcher.BeginInvoke(startUnpackThread);
        }

        /// <summary>
        /// Like the resume pass: StopUnpack_Click stops every monitor on each pass, and with no
        /// folder rows nothing is stopped.
        /// </summary>
        void SysTrayApp_PauseAllDirectories()
        {
            UseMainThread stopUnpackThread = new UseMainThread(() =>
            {
                for (int i = 0; i < FolderView.Items.Count; i++)
                {
                    FolderView.SelectedIndex = 0;
                    StopUnpack_Click(null, null);
                }
            });

            Dispatcher.BeginInvoke(stopUnpackThread);
        }


        private void About_Click(object sender, RoutedEventArgs e)
        {
            About.About about = new About.About();
            
            // Commas in the stored version are shown as dots in the dialog title.
            about.Title = string.Format("Version: {0}", _config.Version.Replace(",", "."));
            about.ShowDialog();
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The dialog edits the live StandardSettings object, with the media lists attached before
        /// it opens. The result is saved however the dialog was closed. Monitors already running
        /// keep the values they were given; only the static password path and the media store
        /// change here.
        /// </summary>
        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            UnpackMonitor.Windows.Settings winSettings = new UnpackMonitor.Windows.Settings();

            winSettings.StandardSettings = _config.StandardSettings;
            winSettings.StandardSettings.mediaTypes = _mediaTypes.mediaTypesList;
            winSettings.StandardSettings.SelectedMediaTypes = _mediaTypes.customSelectedMedias;

            winSettings.ShowDialog();
            _config.StandardSettings = winSettings.StandardSettings;

            _config.SaveChanges();

            // When password files are turned off, the static path keeps its earlier value.
            if (_config.StandardSettings.UsePasswordFiles)
                CompressedFile.customPasswordPath = _config.StandardSettings.StandardMonitorSettings.PasswordPath;

            _mediaTypes.mediaTypesList = winSettings.StandardSettings.mediaTypes;
            _mediaTypes.customSelectedMedias = winSettings.StandardSettings.SelectedMediaTypes;
            _mediaTypes.SaveChanges();


        }

        private void History_Click(object sender, RoutedEventArgs e)
        {
            UnpackMonitor.Windows.History history = new UnpackMonitor.Windows.History();

            // The dialog gets the live history list, not a copy.
            history.addItems(historyItems);
            history.ShowDialog();
        }

        private void Updates_Click(object sender, RoutedEventArgs e)
        {
            // The status text is set before the thread starts; updateHandler replaces it with
            // "None" or downloadUpdate with "New version".
            updateStatus.Text = "Checking";
            checkForUpdate();
        }

        private void Donate_click(object sender, RoutedEventArgs e)
        {
            // Process.Start with a URL leaves it to the shell, which opens it in the default
            // browser.
            Process.Start(@"https://www.paypal.com/cgi-bin/webscr?cmd=_donations&business=development@sample-dev.example&lc=DK&item_name=Sam%20Sample&currency_code=USD&bn=PP-DonationsBF:btn_donateCC_LG.gif:NonHosted");
        }

        /// <summary>
        /// The report is sent on a background thread, so the window stays responsive while the
        /// forum thread is created and the mails are sent.
        /// </summary>
        private void ReportBug_Click(object sender, RoutedEventArgs e)
        {
            Contact contact = new Contact();
            contact.WindowTitle = "Report Bug";
            contact.ShowDialog();

            if (contact.Sent)
            {
                Thread sendBugEmailToMe = new Thread(SendBugEmail);
                sendBugEmailToMe.IsBackground = true;
                sendBugEmailToMe.Name = "SendBugEmail";
                sendBugEmailToMe.Start(contact);
            }

        }

        /// <summary>
        /// obj must be the Contact from ReportBug_Click. A forum thread is created first so its
        /// link can go into both mails: the report to the project address, with ErrorLogger.LogFile
        /// passed along, and a reply to the reporter. If no link was created, the reply names the
        /// forum topic page.
        /// </summary>
        private void SendBugEmail(object obj)
        {
            try
            {
                Contact contact = (Contact)obj;
                MailWrapper.MailWrapper mailWrapper = new MailWrapper.MailWrapper(ConstantStrings.MailAccount, ConstantStrings.MailPassword, ConstantStrings.SMTP, ConstantStrings.SMTPPort);
                string forumThread = CreateNewThread(contact.Subject, contact.MailMessage, contact.ContactName);
                mailWrapper.SendMail("unpackMonitor@sample-dev.example", "Bug " + contact.Subject, contact.MailMessage + "\n " + forumThread + "\nVersion: " + _config.Version, contact.ContactName, contact.From, ErrorLogger.LogFile);

                string email = string.Format("\nThank you for reporting a bug found in Unpack Monitor\nI constantly try to make the application better, and I appreciate every helping hand.\nI've created a thread on the bug forum, where you can read the answers and comment on this bug.\nThe thread link is: {0} \nI'll look over the issue, and comment the thread.\n\n// Sam Sample", !string.IsNullOrEmpty(forumThread) ? forumThread : "Error on collecting the link, please see http://sample-dev.example/unpackMonitor/forum/viewtopic.php?f=5 for the topic.");

                mailWrapper.SendMail(contact.From, contact.Subject, email, "Sam Sample", "unpackMonitor@sample-dev.example", "");
            }
            catch (Exception ex)
            {
                // Failures are logged only with the developer log on, and the user sees nothing.
                if (_config.StandardSettings.StandardMonitorSettings.UseDeveloperLog)
                {
                    ErrorLogger.noteError(ex.Message, ErrorLogger.LogType.SYSTEM, false);
                    ErrorLogger.noteError(ex.StackTrace, ErrorLogger.LogType.SYSTEM, false);
                }
            }
        }

        /// <summary>
        /// Creates a forum post and a topic and returns the link, or "" on any failure. The next
        /// topic id is guessed as the highest existing one plus 1: if the highest is 41, the post
        /// is written with topic_id 42 and the link ends in t=42. The link therefore depends on the
        /// topic inserted later receiving that id.
        /// </summary>
        string CreateNewThread(string issueTitle, string message, string user)
        {
            try
            {
                MySqlHandler mySql = new MySqlHandler(ConstantStrings.ForumConnectionString);
                DataTable table = mySql.ExecuteQueryWithReponseData("SELECT topic_id FROM phpbb_topics ORDER BY topic_id DESC LIMIT 1");

                int topicID = 0;

                // An empty topics table makes Rows[0] throw, which ends in the catch and returns
                // "". A value that does not parse as int returns "" before anything is written.
                if (!int.TryParse(table.Rows[0][0].ToString(), out topicID))
                    return "";


                topicID++;

                string query = "INSERT INTO phpbb_posts (`topic_id`,`forum_id`,`poster_id`, `poster_ip`, `post_time`, `post_username`, `post_subject`, `post_text`) VALUES (";
                query += "'" + topicID + "','5','57', '127.0.0.1'," + DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
                query += ",'" + EscapeSql(user);

                query += "', '" + EscapeSql(issueTitle);
                query += "', '" + EscapeSql(message);

                query += "')";

                mySql.ExecuteQuery(query);


                // The newest post id is read back, on the assumption that it is the post just
                // inserted, and set as the topic's first post.
                DataTable table2 = mySql.ExecuteQueryWithReponseData("SELECT post_id FROM phpbb_posts ORDER BY post_id DESC LIMIT 1");

                string postID = table2.Rows[0][0].ToString();

                string query2 = "INSERT INTO `phpbb_topics` (`forum_id`, `topic_title`, `topic_poster`, `topic_time`, `topic_first_post_id`, `topic_first_poster_name`) VALUES ( '5', '" + EscapeSql(issueTitle) + "', '57', " + DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString() + ", '" + EscapeSql(postID) + "', '" + EscapeSql(user) + "')";

                mySql.ExecuteQuery(query2);

                return "http://sample-dev.example/unpackMonitor/forum/viewtopic.php?f=5&t=" + topicID;
            }
            catch (Exception ex)
            {
                ErrorLogger.noteError(ex.Message, ErrorLogger.LogType.SYSTEM, false);
                ErrorLogger.noteError(ex.StackTrace, ErrorLogger.LogType.SYSTEM, false);
            }

            return "";
        }

        /// <summary>
        /// Doubles backslashes and single quotes so a value stays inside a quoted SQL string
        /// literal: O'Brien\x becomes O''Brien\\x. Null is returned unchanged.
        /// </summary>
        private static string EscapeSql(string value)
        {
            if (value == null)
                return value;

            return value.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Unlike a bug report, the feature request is sent on the UI thread, so the window waits
        /// until the mail is sent.
        /// </summary>
        private void RequestFeature_Click(object sender, RoutedEventArgs e)
        {
            Contact contact = new Contact();
            contact.WindowTitle = "Request Feature";
            contact.ShowDialog();

            if (contact.Sent)
            {
                MailWrapper.MailWrapper mailWrapper = new MailWrapper.MailWrapper(ConstantStrings.MailAccount, ConstantStrings.MailPassword, ConstantStrings.SMTP, ConstantStrings.SMTPPort);
                mailWrapper.SendMail("unpackMonitor@sample-dev.example", "Feature " + contact.Subject, contact.MailMessage, contact.ContactName, contact.From, "");
            }
        }

        /// <summary>
        /// TitleQuery lists the topics. TextQuery ends at "=", so it is incomplete until a title
        /// value follows it; titleColumn names the column the titles are read from.
        /// </summary>
        private void ViewHelp_Clicked(object sender, RoutedEventArgs e)
        {
            help helpView = new UnpackMonitor.Windows.help();

            helpView.TitleQuery = "SELECT title FROM Help ORDER BY title ASC";
            helpView.TextQuery = "SELECT help_text FROM Help WHERE title = ";
            helpView.titleColumn = "title";
            helpView.collectTopics();
            helpView.Show();
        }

        private void Changelog_Clicked(object sender, RoutedEventArgs e)
        {
            help helpView = new UnpackMonitor.Windows.help();

            // The same help window lists changelog entries, newest version first, with the version
            // as the title.
            helpView.TitleQuery = "SELECT version FROM Changelog ORDER BY version DESC";
            helpView.TextQuery = "SELECT changelog_text FROM Changelog WHERE version = ";
            helpView.titleColumn = "version";
            helpView.collectTopics();
            helpView.Show();
        }

        /// <summary>
        /// The four boxes act as one choice. Checking one clears the other three, and an unchecked
        /// disabled box is checked again, so the window falls back to doing nothing after the last
        /// file.
        /// </summary>
        private void Disabled_Checked(object sender, RoutedEventArgs e)
        {
            if (disabled.IsChecked == true)
            {
                closeProgram.IsChecked = false;
                shutdown.IsChecked = false;
                restart.IsChecked = false;
            }
            else
            {
                disabled.IsChecked = true;
            }
        }

        private void CloseProgram_Checked(object sender, RoutedEventArgs e)
        {
            if (closeProgram.IsChecked == true)
            {
                disabled.IsChecked = false;
                shutdown.IsChecked = false;
                restart.IsChecked = false;
            }
            else
            {
                shutdown.IsChecked = false;
                closeProgram.IsChecked = false;
                restart.IsChecked = false;
                disabled.IsChecked = true;
            }
        }

        private void Shutdown_Checked(object sender, RoutedEventArgs e)
        {
            if (shutdown.IsChecked == true)
            {
                disabled.IsChecked = false;
                closeProgram.IsChecked = false;
                restart.IsChecked = false;
            }
            else
            {
                shutdown.IsChecked = false;
                restart.IsChecked = false;
                closeProgram.IsChecked = false;
                disabled.IsChecked = true;
            }
        }

        private void Restart_Checked(object sender, RoutedEventArgs e)
        {
            if (restart.IsChecked == true)
            {
                disabled.IsChecked = false;
                shutdown.IsChecked = false;
                closeProgram.IsChecked = false;
            }
            else
            {
                shutdown.IsChecked = false;
                restart.IsChecked = false;
                closeProgram.IsChecked = false;
                disabled.IsChecked = true;
            }
        }

        /// <summary>
        /// Called when the file list becomes empty. Close saves through Window1_Closing; the
        /// shutdown tool's -s and -r flags shut down or restart Windows after the 60-second delay
        /// given by -t.
        /// </summary>
        private void completeJob()
        {
            if (disabled.IsChecked == true) { }
            else if (closeProgram.IsChecked == true)
            {
                Close();
            }
            else if (shutdown.IsChecked == true)
            {
                Process.Start("Shutdown", "-s -t 60");
            }
            else if (restart.IsChecked == true)
            {
                Process.Start("Shutdown", "-r -t 60");
            }
        }

        /// <summary>
        /// Starts every monitor, whatever row is selected, with the current logging setting, and
        /// marks all of their rows "Running".
        /// </summary>
        private void StartUnpack_Click(object sender, RoutedEventArgs e)
        {
            foreach (Monitor item in monitorCollection)
            {
                item.KeepAlive = true;
                // Once each, however often the monitors are started.
                item.ScanDone -= Window1_ScanDone;
                item.ScanDone += Window1_ScanDone;
                item.ListChanged -= Window1_ListChanged;
                item.ListChanged += Window1_ListChanged;
                item.UseLogging = _config.StandardSettings.StandardMonitorSettings.UseLogging;
                item.Start();

                foreach (var folder in folderCollection)
                {
                    if (folder.MonitorID == item.MonitorID)
                        folder.MonitorStatus = "Running";
                }
            }
        }

        /// <summary>
        /// Stops every monitor and marks all of their rows "Stopped".
        /// </summary>
        private void StopUnpack_Click(object sender, RoutedEventArgs e)
        {

            foreach (Monitor item in monitorCollection)
            {
                item.KeepAlive = false;
                item.ScanNow();

                foreach (var folder in folderCollection)
                {
                    if (folder.MonitorID == item.MonitorID)
                        folder.MonitorStatus = "Stopped";
                }
            }
        }

        /*
         * Deletes a monitor if something is selected in the list
         * If something is selected, it calls to stop that monitor
         * Removes the monitor form list
         * Removes all listed files that belongs to the monitor
         * Saves the monitors that is left
         */
        private void DeleteDirectory_Click(object sender, RoutedEventArgs e)
        {
            if (FolderView.SelectedIndex != -1)
            {
                // The row's monitor goes by its id: a monitor whose folders are missing at startup is
                // not loaded, so the rows and the monitors need not stand at the same index.
                int monitorID = folderCollection[FolderView.SelectedIndex].MonitorID;
                // -1 means the row's monitor was not loaded; the row and its file rows are still
                // removed below.
                int monitorIndex = monitorCollection.FindIndex(m => m.MonitorID == monitorID);

                if (monitorIndex != -1)
                {
                    monitorCollection[monitorIndex].KeepAlive = false;
                    monitorCollection[monitorIndex].ScanNow();
                }

                // The indices are collected first because the collection cannot be changed while
                // it is being enumerated.
                List<int> deleteIndex = new List<int>();

                int i = 0;
                foreach (var file in fileCollection)
                {
                    if (file.MonitorID == monitorID)
                    {
                        deleteIndex.Add(i);
                    }

                    i++;
                }

                for (int j = 0; j < deleteIndex.Count; j++)
                {
                    // Each earlier removal moves later rows up by one, so the j-th index is
                    // reduced by j. For indices 1, 3 and 4 the removals are at 1, 2 and 2.
                    fileCollection.RemoveAt(deleteIndex[j] - j);
                }

                if (monitorIndex != -1)
                    monitorCollection.RemoveAt(monitorIndex);
                RarfilesView.Items.Refresh();

                // folderCollection has not changed yet, so SelectedIndex still points at the row
                // chosen above.
                folderCollection.RemoveAt(FolderView.SelectedIndex);

                // Saved at once, so a deleted folder does not come back if the application ends
                // without a normal close.
                _config.monitors = monitorCollection.ToList();
                _config.directories = folderCollection.ToList();

                _config.SaveChanges();
            }
        }

        /*
         * Handles a directory add. When AddDirectory is pressed, a folderdialog appears
         * If something is returned from the folder dialog the folder item view window appears
         * A new monitor is created from its values, started and saved
         */
        private void AddDirectory_Click(object sender, RoutedEventArgs e)
        {
            if (_config.StandardSettings.StandardMonitorSettings.UseDeveloperLog)
                ErrorLogger.noteError("Adding new directory", ErrorLogger.LogType.SYSTEM, false);

            FolderBrowserDialog folderBrowser = new FolderBrowserDialog();

            if (folderBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrEmpty(folderBrowser.SelectedPath))
            {
                UnpackMonitor.Windows.FolderItemViewWindow folderItemView = new UnpackMonitor.Windows.FolderItemViewWindow();
                folderItemView.RemoveFilesFromHDD = _config.StandardSettings.StandardMonitorSettings.DeleteRarFromHarddisk;
                folderItemView.MonitoredPath = folderBrowser.SelectedPath;
                folderItemView.SizeLimit = _config.StandardSettings.StandardMonitorSettings.SizeLimit;
                folderItemView.MoveVideoFiles = _config.StandardSettings.StandardMonitorSettings.MoveVideoFiles;
                // The general settings choose the dialog's initial delete mode in this order:
                // Permanent, then Recycle, then Custom, and Permanent when none is set. Recycle
                // and Custom both on gives Recycle.
                folderItemView.deleteMode = (_config.StandardSettings.StandardMonitorSettings.PermanentDeleteFiles) ? DeleteMode.Permanent : (_config.StandardSettings.StandardMonitorSettings.MoveToRecycleBin) ? DeleteMode.Recycle : (_config.StandardSettings.StandardMonitorSettings.CustomDeleteFiles) ? DeleteMode.Custom : DeleteMode.Permanent;
                // Every archive type is selected when the dialog opens; the user can clear them
                // there.
                folderItemView.UnpackRar = true;
                folderItemView.UnpackZip = true;
                folderItemView.Unpack7Zip = true;
                folderItemView.UnpackIso = true;
                folderItemView.UnpackHjFiles = true;
                folderItemView.ShowDialog();

                // The monitor is added after the dialog closes, whatever way it was closed. An
                // empty unpack path makes the monitored folder the unpack target too.
                monitorCollection.Add(new Monitor(folderBrowser.SelectedPath, (string.IsNullOrEmpty(folderItemView.UnpackPath)) ? folderBrowser.SelectedPath : folderItemView.UnpackPath));
                monitorCollection[monitorCollection.Count - 1].TimeInterval = folderItemView.timeInterval;
                monitorCollection[monitorCollection.Count - 1].DeleteRarFiles = folderItemView.RemoveFilesFromHDD;
                monitorCollection[monitorCollection.Count - 1].DeleteFilesFromList = _config.StandardSettings.StandardMonitorSettings.DeleteRarFileFromListAfterUnpacking;
                monitorCollection[monitorCollection.Count - 1].UseLogging = _config.StandardSettings.StandardMonitorSettings.UseLogging;
                monitorCollection[monitorCollection.Count - 1].UseDeveloperLog = _config.StandardSettings.StandardMonitorSettings.UseDeveloperLog;
                monitorCollection[monitorCollection.Count - 1].UnpackSubFiles = folderItemView.UnpackSubFolders;
                monitorCollection[monitorCollection.Count - 1].UseSeparateFolders = folderItemView.UseSeparateFolders;
                monitorCollection[monitorCollection.Count - 1].SizeLimitEnabled = folderItemView.SizeLimit;
                monitorCollection[monitorCollection.Count - 1].MoveMediaFiles = folderItemView.MoveVideoFiles;
                monitorCollection[monitorCollection.Count - 1].SaveInformationInDb = _config.StandardSettings.StandardMonitorSettings.StoreInformationInDb;
                monitorCollection[monitorCollection.Count - 1].MediaFiles = _mediaTypes.customSelectedMedias;
                monitorCollection[monitorCollection.Count - 1].LaunchProgram = folderItemView.LaunchProgram;
                monitorCollection[monitorCollection.Count - 1].DeleteFileMode = (folderItemView.PermanentDeleteFiles) ? DeleteMode.Permanent : (folderItemView.MoveToRecycleBin) ? DeleteMode.Recycle : (folderItemView.CustomDeleteFiles) ? DeleteMode.Custom : DeleteMode.Permanent;
                monitorCollection[monitorCollection.Count - 1].UseSubFolderScan = folderItemView.UseSubFolderScan;
                monitorCollection[monitorCollection.Count - 1].PasswordPath = _config.StandardSettings.StandardMonitorSettings.PasswordPath;
                monitorCollection[monitorCollection.Count - 1].UseOverwrite = folderItemView.UseOverWrite;
                monitorCollection[monitorCollection.Count - 1].FTPHost = folderItemView.GetFtpHost();
                monitorCollection[monitorCollection.Count - 1].UseSubTree = folderItemView.UseSubTree;
                monitorCollection[monitorCollection.Count - 1].UseMediaSize = folderItemView.UseMediaSizeFilter;
                monitorCollection[monitorCollection.Count - 1].MediaSize = folderItemView.MediaSize;

                // The rar option also approves .gz and .tar; .001 stands for the hj option.
                if (folderItemView.UnpackRar == true)
                {
                    monitorCollection[monitorCollection.Count - 1].ApprovedFiles.Add(".rar");
                    monitorCollection[monitorCollection.Count - 1].ApprovedFiles.Add(".gz");
                    monitorCollection[monitorCollection.Count - 1].ApprovedFiles.Add(".tar");
                }

                if (folderItemView.Unpack7Zip == true)
                {
                    monitorCollection[monitorCollection.Count - 1].ApprovedFiles.Add(".7z");
                }

                if (folderItemView.UnpackZip == true)
                {
                    monitorCollection[monitorCollection.Count - 1].ApprovedFiles.Add(".zip");
                }

                if (folderItemView.UnpackIso == true)
                {
                    monitorCollection[monitorCollection.Count - 1].ApprovedFiles.Add(".iso");
                }

                if (folderItemView.UnpackHjFiles == true)
                {
                    monitorCollection[monitorCollection.Count - 1].ApprovedFiles.Add(".001");
                }

                monitorCollection[monitorCollection.Count - 1].ListChanged += Window1_ListChanged;
                monitorCollection[monitorCollection.Count - 1].ScanDone += Window1_ScanDone;
                monitorCollection[monitorCollection.Count - 1].Start();
                // The row shows the chosen options as On/Off text. Its Delete text falls back to
                // "Recycle bin" for an unknown mode, and it is linked to the new monitor through
                // MonitorID.
                folderCollection.Add(new FolderViewItem()
                {
                    Directory = folderBrowser.SelectedPath,
                    DelRarFList = _config.StandardSettings.StandardMonitorSettings.DeleteRarFileFromListAfterUnpacking ? "On" : "Off",
                    MoveVideo = folderItemView.MoveVideoFiles ? "On" : "Off",
                    UnpackSubFiles = folderItemView.UnpackSubFolders ? "On" : "Off",
                    SizeLimit = folderItemView.SizeLimit ? "On" : "Off",
                    DelRarFHD = folderItemView.RemoveFilesFromHDD ? "On" : "Off",
                    Delete = folderItemView.deleteMode == DeleteMode.Permanent ? "Permanent" : folderItemView.deleteMode == DeleteMode.Recycle ? "Recycle bin" : folderItemView.deleteMode == DeleteMode.Custom ? "Custom" : "Recycle bin",
                    ScanTime = folderItemView.timeInterval.ToString(),
                    NextScan = " - ",
                    MonitorID = monitorCollection[monitorCollection.Count - 1].MonitorID
                });

                // Saved at once, unlike folders added through addDirectoryFromArg, which reach the
                // settings at the next save.
                _config.monitors = monitorCollection.ToList();
                _config.directories = folderCollection.ToList();

                _config.SaveChanges();
            }
        }

        /// <summary>
        /// Queues the add on the dispatcher, so it can be called from any thread. Nothing happens
        /// unless both paths are non-empty and exist. The monitor takes its options from the
        /// general monitor settings, and its approved list lacks the .gz, .tar and .001 that the
        /// dialog path adds.
        /// </summary>
        private void addDirectoryFromArg(string monitorPath, string destinationPath, int scanTime)
        {
            UseMainThread addMonitorHandler = new UseMainThread(() =>
                                                                        {
                                                                            if (!string.IsNullOrEmpty(monitorPath) &&
                                                                                !string.IsNullOrEmpty(destinationPath) &&
                                                                                Directory.Exists(monitorPath) &&
                                                                                Directory.Exists(destinationPath))
                                                                            {
                                                                                Monitor m = new Monitor(monitorPath,
                                                                                                        destinationPath,
                                                                                                        scanTime,
                                                                                                        _config.
                                                                                                            StandardSettings.
                                                                                                            StandardMonitorSettings);
                                                                                m.ApprovedFiles.Add(".rar");
                                                                                m.ApprovedFiles.Add(".7z");
                                                                                m.ApprovedFiles.Add(".zip");
                                                                                m.ApprovedFiles.Add(".iso");
                                                                                m.MediaFiles = _mediaTypes.customSelectedMedias;

                                                                                m.ListChanged += Window1_ListChanged;
                                                                                m.ScanDone += Window1_ScanDone;
                                                                                m.Start();
                                                                                monitorCollection.Add(m);
                                                                                // The row is built from the same settings and linked
                                                                                // by the new monitor's id; the settings file is not
                                                                                // updated here.
                                                                                folderCollection.Add(new FolderViewItem(_config.StandardSettings.StandardMonitorSettings, scanTime, monitorPath, m.MonitorID));


                                                                            }
                                                                        });

            Dispatcher.BeginInvoke(addMonitorHandler);
        }

        /// <summary>
        /// Sets the next-scan text of the monitor's rows to now plus time minutes. ScanDone(3, 10)
        /// at 14:05 shows 14:15 on rows with MonitorID 3.
        /// </summary>
        private void Window1_ScanDone(int id, int time)
        {
            UseMainThread scanDoneTime = new UseMainThread(() =>
            {
                foreach (var item in folderCollection)
                {
                    if (id == item.MonitorID)
                        item.NextScan = DateTime.Now.AddMinutes(time).ToShortTimeString();
                }
            });

            Dispatcher.BeginInvoke(scanDoneTime);
        }

        private void ScanNow_Click(object sender, RoutedEventArgs e)
        {
            // With no row selected there is no monitor to scan.
            if (FolderView.SelectedIndex == -1)
                return;

            foreach (Monitor monitor in monitorCollection)
            {
                if (folderCollection[FolderView.SelectedIndex].MonitorID == monitor.MonitorID)
                    monitor.ScanNow();
            }
        }

        private void OpenOriginalFolder_Click(object sender, RoutedEventArgs e)
        {
            if (FolderView.SelectedIndex != -1)
            {
                string path = folderCollection[FolderView.SelectedIndex].Directory;

                // With the shell, a folder path as FileName opens that folder in Explorer.
                Process process = new Process();
                process.StartInfo.FileName = path;
                process.Start();
            }
        }

        private void OpenExtractionFolder_Click(object sender, RoutedEventArgs e)
        {
            string path = "";
            // The unpack folder comes from the monitor, not from the row. When the row's monitor
            // is not loaded, path stays empty and nothing opens.
            foreach (Monitor monitor in monitorCollection)
            {
                if (FolderView.SelectedIndex != -1 && folderCollection[FolderView.SelectedIndex].MonitorID == monitor.MonitorID)
                {
                    path = monitor.UnpackFolder;
                    break;
                }
            }

            if (!string.IsNullOrEmpty(path))
            {
                Process process = new Process();
                process.StartInfo.FileName = path;
                process.Start();
            }
        }

        /// <summary>
        /// Stops the selected row's monitor, fills the edit dialog from it, copies the dialog's
        /// values back, rebuilds the approved extensions and restarts it, then refreshes the row's
        /// text. A row whose monitor is not loaded opens nothing.
        /// </summary>
        private void FolderView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (FolderView.SelectedIndex == -1)
                return;

            FolderViewItem folderItemFromList = folderCollection[FolderView.SelectedIndex];
            UnpackMonitor.Windows.FolderItemViewWindow tmpFolderViewItemWindow = new UnpackMonitor.Windows.FolderItemViewWindow();

            Monitor monitorToEdit = null;
            int monitorCollectionIndex = 0;
            foreach (Monitor m in monitorCollection)
            {
                if (m.MonitorID == folderItemFromList.MonitorID)
                {
                    monitorToEdit = m;
                    break;
                }

                // Counts the position of the match, so monitorCollectionIndex points at
                // monitorToEdit after the loop.
                ++monitorCollectionIndex;
            }

            if (monitorToEdit != null)
            {
                monitorCollection[monitorCollectionIndex].KeepAlive = false;
                monitorCollection[monitorCollectionIndex].ScanNow();

                tmpFolderViewItemWindow.MonitoredPath = monitorToEdit.Root;
                tmpFolderViewItemWindow.UnpackPath = monitorToEdit.UnpackFolder;
                tmpFolderViewItemWindow.MoveVideoFiles = monitorToEdit.MoveMediaFiles;
                tmpFolderViewItemWindow.RemoveFilesFromHDD = monitorToEdit.DeleteRarFiles;
                tmpFolderViewItemWindow.UnpackSubFolders = monitorToEdit.UnpackSubFiles;
                tmpFolderViewItemWindow.SizeLimit = monitorToEdit.SizeLimitEnabled;
                tmpFolderViewItemWindow.timeInterval = monitorToEdit.TimeInterval;
                tmpFolderViewItemWindow.deleteMode = monitorToEdit.DeleteFileMode;
                tmpFolderViewItemWindow.LaunchProgram = monitorToEdit.LaunchProgram;
                tmpFolderViewItemWindow.UseSubFolderScan = monitorToEdit.UseSubFolderScan;
                tmpFolderViewItemWindow.UseSubTree = monitorToEdit.UseSubTree;
                tmpFolderViewItemWindow.UseOverWrite = monitorToEdit.UseOverwrite;
                tmpFolderViewItemWindow.UseSeparateFolders = monitorToEdit.UseSeparateFolders;
                tmpFolderViewItemWindow.MediaSize = monitorToEdit.MediaSize;
                tmpFolderViewItemWindow.UseMediaSizeFilter = monitorToEdit.UseMediaSize;
                // Protocol 1 selects FTP in the dialog, which is filled from the stored host;
                // without a host, the dialog keeps its default.
                if (monitorToEdit.FTPHost != null)
                {
                    tmpFolderViewItemWindow.UnpackProtocol = 1;
                    tmpFolderViewItemWindow.FtpHostText.Text = monitorToEdit.FTPHost.Host;
                    tmpFolderViewItemWindow.FtpUserText.Text = monitorToEdit.FTPHost.Username;
                    tmpFolderViewItemWindow.FtpPassText.Password = monitorToEdit.FTPHost.Password;
                    tmpFolderViewItemWindow.FtpPortText.Text = monitorToEdit.FTPHost.Port.ToString();
                }

                // The checkboxes are set from the approved extensions; .gz and .tar are not
                // checked separately, because the rar option brings them.
                tmpFolderViewItemWindow.UnpackRar = monitorToEdit.ApprovedFiles.Contains(".rar");
                tmpFolderViewItemWindow.UnpackZip = monitorToEdit.ApprovedFiles.Contains(".zip");
                tmpFolderViewItemWindow.Unpack7Zip = monitorToEdit.ApprovedFiles.Contains(".7z");
                tmpFolderViewItemWindow.UnpackIso = monitorToEdit.ApprovedFiles.Contains(".iso");
                tmpFolderViewItemWindow.UnpackHjFiles = monitorToEdit.ApprovedFiles.Contains(".001");

                tmpFolderViewItemWindow.ShowDialog();

                monitorCollection[monitorCollectionIndex].MoveMediaFiles = tmpFolderViewItemWindow.MoveVideoFiles;
                monitorCollection[monitorCollectionIndex].DeleteRarFiles = tmpFolderViewItemWindow.RemoveFilesFromHDD;
                monitorCollection[monitorCollectionIndex].UnpackSubFiles = tmpFolderViewItemWindow.UnpackSubFolders;
                monitorCollection[monitorCollectionIndex].SizeLimitEnabled = tmpFolderViewItemWindow.SizeLimit;
                monitorCollection[monitorCollectionIndex].UnpackFolder = tmpFolderViewItemWindow.UnpackPath;
                monitorCollection[monitorCollectionIndex].TimeInterval = tmpFolderViewItemWindow.timeInterval;
                monitorCollection[monitorCollectionIndex].DeleteFileMode = tmpFolderViewItemWindow.deleteMode;
                monitorCollection[monitorCollectionIndex].LaunchProgram = tmpFolderViewItemWindow.LaunchProgram;
                monitorCollection[monitorCollectionIndex].UseSubFolderScan = tmpFolderViewItemWindow.UseSubFolderScan;
                monitorCollection[monitorCollectionIndex].PasswordPath = _config.StandardSettings.StandardMonitorSettings.PasswordPath;
                monitorCollection[monitorCollectionIndex].UseSubTree = tmpFolderViewItemWindow.UseSubTree;
                monitorCollection[monitorCollectionIndex].UseOverwrite = tmpFolderViewItemWindow.UseOverWrite;
                monitorCollection[monitorCollectionIndex].UseSeparateFolders = tmpFolderViewItemWindow.UseSeparateFolders;
                monitorCollection[monitorCollectionIndex].UseMediaSize = tmpFolderViewItemWindow.UseMediaSizeFilter;
                monitorCollection[monitorCollectionIndex].MediaSize = tmpFolderViewItemWindow.MediaSize;
                monitorCollection[monitorCollectionIndex].MediaFiles = _mediaTypes.customSelectedMedias;
                monitorCollection[monitorCollectionIndex].FTPHost = tmpFolderViewItemWindow.GetFtpHost();
                // The approved list is cleared and rebuilt from the dialog, so extensions with no
                // checkbox, such as .r00 added during migration, are dropped.
                monitorCollection[monitorCollectionIndex].ApprovedFiles.Clear();
                if (tmpFolderViewItemWindow.UnpackRar == true)
                {
                    monitorCollection[monitorCollectionIndex].ApprovedFiles.Add(".rar");
                    monitorCollection[monitorCollectionIndex].ApprovedFiles.Add(".gz");
                    monitorCollection[monitorCollectionIndex].ApprovedFiles.Add(".tar");

                }

                if (tmpFolderViewItemWindow.Unpack7Zip == true)
                {
                    monitorCollection[monitorCollectionIndex].ApprovedFiles.Add(".7z");
                }

                if (tmpFolderViewItemWindow.UnpackZip == true)
                {
                    monitorCollection[monitorCollectionIndex].ApprovedFiles.Add(".zip");
                }

                if (tmpFolderViewItemWindow.UnpackIso == true)
                {
                    monitorCollection[monitorCollectionIndex].ApprovedFiles.Add(".iso");
                }

                if (tmpFolderViewItemWindow.UnpackHjFiles == true)
                {
                    monitorCollection[monitorCollectionIndex].ApprovedFiles.Add(".001");
                }

                monitorCollection[monitorCollectionIndex].KeepAlive = true;
                monitorCollection[monitorCollectionIndex].Loaded = true;
                // Loaded and KeepAlive are set before Start so the edited monitor runs again at
                // once with the new values.
                monitorCollection[monitorCollectionIndex].Start();

                folderCollection[FolderView.SelectedIndex].MoveVideo = tmpFolderViewItemWindow.MoveVideoFiles ? "On" : "Off";
                // An unknown delete mode shows "Off" here, while AddDirectory_Click shows "Recycle
                // bin".
                folderCollection[FolderView.SelectedIndex].Delete = tmpFolderViewItemWindow.deleteMode == DeleteMode.Permanent ? "Permanent" : tmpFolderViewItemWindow.deleteMode == DeleteMode.Recycle ? "Recycle bin" : tmpFolderViewItemWindow.deleteMode == DeleteMode.Custom ? "Custom" : "Off";
                folderCollection[FolderView.SelectedIndex].SizeLimit = tmpFolderViewItemWindow.SizeLimit ? "On" : "Off";
                folderCollection[FolderView.SelectedIndex].DelRarFHD = tmpFolderViewItemWindow.RemoveFilesFromHDD ? "On" : "Off";
                folderCollection[FolderView.SelectedIndex].UnpackSubFiles = tmpFolderViewItemWindow.UnpackSubFolders ? "On" : "Off";
                folderCollection[FolderView.SelectedIndex].ScanTime = tmpFolderViewItemWindow.timeInterval.ToString();

                // _config.monitors is not reassigned here, so this save includes the edited
                // monitor only if the same object is already in that list; Window1_Closing saves
                // the full set either way.
                _config.SaveChanges();
            }
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            if (FolderView.SelectedItem == null)
                return;

            // resetFoundList is called on the monitor whose id matches the selected row.
            foreach (Monitor monitor in monitorCollection)
            {
                if (monitor.MonitorID == ((FolderViewItem)FolderView.SelectedItem).MonitorID)
                    monitor.resetFoundList();
            }
        }

        /// <summary>
        /// Called from a monitor's thread with its current archive list. On the UI thread every
        /// file row is replaced with the entries of newList, and the summary texts are reset. An
        /// empty result runs completeJob, even after a failed rebuild, since that check sits
        /// outside the try.
        /// </summary>
        void Window1_ListChanged(List<CompressedFile> newList)
        {
            UseMainThread newListHandler = new UseMainThread(() =>
            {
                try
                {
                    fileCollection.Clear();

                    foreach (var item in newList)
                    {
                        // Statuses other than the four named ones, such as BROKEN or
                        // MISSING_PASSWORD, show "New" here until a statusChanged event updates
                        // the row.
                        fileCollection.Add(new RarFileViewItem()
                                               {
                                                   Name = item.Filename,
                                                   PackedSize = item.packSize.ToString(),
                                                   UnpackedSize = item.unpackedSize.ToString(),
                                                   Password = item.Password,
                                                   Path = item.UnpackDirectory,
                                                   Status = item.RarStatus == CompressedFile.Status.DONE ? "Done" :
                                                   item.RarStatus == CompressedFile.Status.SKIPPED ? "Skipped" :
                                                   item.RarStatus == CompressedFile.Status.TESTING ? "Testing" :
                                                   item.RarStatus == CompressedFile.Status.UNPACKING ? "Unpacking" : "New",
                                                   RarFileID = item.RarFileID,
                                                   MonitorID = item.MonitorID
                                               });



                        // Removing before adding leaves one subscription per CompressedFile, even
                        // when the same object appears in many successive lists.
                        item.statusChanged -= item_statusChanged;
                        item.statusChanged += item_statusChanged;
                    }

                    PacketsDone.Text = fileCollection.Count.ToString();
                    CurrentFileName.Text = "";
                    directoryStatus.Text = "";
                }
                catch (Exception ex)
                {
                    if (_config.StandardSettings.StandardMonitorSettings.UseLogging)
                    {
                        if (_config.StandardSettings.StandardMonitorSettings.UseDeveloperLog)
                        {
                            ErrorLogger.noteError("Window1.Window1_ListChanged: " + ex.Message, ErrorLogger.LogType.SYSTEM, _config.StandardSettings.StandardMonitorSettings.StoreInformationInDb);
                        }
                    }
                }

                if (fileCollection.Count == 0)
                {
                    completeJob();
                }
            });

            Dispatcher.BeginInvoke(newListHandler);
        }

        /// <summary>
        /// Called from a monitor's thread when an archive's status changes. On DONE or BROKEN the
        /// result is added to the history and saved, and after DONE the monitor's launch program is
        /// started. Then the matching row's status text is updated, and the row is removed when its
        /// monitor deletes finished files from the list.
        /// </summary>
        void item_statusChanged(CompressedFile rar)
        {
            UseMainThread item_statusHandler = new UseMainThread(() =>
            {
                try
                {
                    bool removeFromList = false;
                    Monitor monitor = null;

                    // The monitor is looked up only for finished or broken archives; for other
                    // statuses removeFromList stays false and the row stays.
                    if (rar.RarStatus == CompressedFile.Status.DONE || rar.RarStatus == CompressedFile.Status.BROKEN)
                    {
                        foreach (Monitor m in monitorCollection)
                        {
                            if (m.MonitorID == rar.MonitorID)
                            {
                                if (m.DeleteFilesFromList)
                                    removeFromList = true;

                                monitor = m;
                                break;
                            }
                        }

                        #region Handle History

                        historyItems.Add(new HistoryItem()
                        {
                            Filename = rar.Filename,
                            Password = rar.Password,
                            RootDirectory = rar.Root,
                            UnpackDirectory = rar.UnpackDirectory,
                            UnpackedTimeStamp = DateTime.Now.ToString(),
                            Status = rar.RarStatus == CompressedFile.Status.DONE ? "Done" : "Broken",
                            RarID = rar.RarFileID

                        });

                        _history.historyList = historyItems;
                        _history.SaveChanges();

                        #endregion

                        if (rar.RarStatus == CompressedFile.Status.DONE && monitor != null)
                        {
                            try
                            {
                                // A failing launch is logged and does not stop the status update
                                // below.
                                if (!string.IsNullOrEmpty(monitor.LaunchProgram))
                                    Process.Start(monitor.LaunchProgram);
                            }
                            catch (Exception ex)
                            {
                                ErrorLogger.noteError("Launch Program: " + ex.Message, ErrorLogger.LogType.SYSTEM, _config.StandardSettings.StandardMonitorSettings.StoreInformationInDb);
                            }
                        }
                    }

                    int q = 0;
                    int listPos = -1;
                    foreach (var item in fileCollection)
                    {
                        if (item.RarFileID == rar.RarFileID)
                        {
                            // This mapping also covers BROKEN and MISSING_PASSWORD, which
                            // Window1_ListChanged shows as "New".
                            item.Status = rar.RarStatus == CompressedFile.Status.DONE ? "Done" :
                                      rar.RarStatus == CompressedFile.Status.SKIPPED ? "Skipped" :
                                      rar.RarStatus == CompressedFile.Status.TESTING ? "Testing" :
                                      rar.RarStatus == CompressedFile.Status.UNPACKING ? "Unpacking" :
                                      rar.RarStatus == CompressedFile.Status.BROKEN ? "Broken" :
                                      rar.RarStatus == CompressedFile.Status.MISSING_PASSWORD ? "Missing password" :
                                      "New";

                            listPos = q;
                            break;
                        }
                        q++;
                    }

                    if (removeFromList && listPos != -1)
                    {
                        bool find = false;
                        foreach (var vHistoryItem in historyItems)
                        {
                            if (vHistoryItem.RarID == fileCollection[q].RarFileID)
                            {
                                find = true;
                            }
                        }

                        if (!find)
                        {
                            historyItems.Add(new HistoryItem()
                                             {
                                                 Filename = rar.Filename,
                                                 Password = rar.Password,
                                                 RootDirectory = rar.Root,
                                                 UnpackDirectory = rar.UnpackDirectory,
                                                 UnpackedTimeStamp = DateTime.Now.ToString(),
                                                 Status =
                                                     rar.RarStatus == CompressedFile.Status.DONE
                                                         ? "Done"
                                                         : "Broken",
                                                 RarID = rar.RarFileID
                                             });

                            _history.historyList = historyItems;
                            _history.SaveChanges();
                        }

                        // The loop broke at the match, so q equals listPos here and indexes the
                        // updated row.
                        fileCollection.RemoveAt(q);
                    }


                    // Only while an archive is being tested or unpacked do the labels show its
                    // name and root folder; Window1_ListChanged clears them.
                    if (rar.RarStatus == CompressedFile.Status.TESTING || rar.RarStatus == CompressedFile.Status.UNPACKING)
                    {
                        CurrentFileName.Text = rar.Filename;
                        directoryStatus.Text = rar.Root;
                    }

                    // Redraws the rows after the status text change.
                    RarfilesView.Items.Refresh();
                }
                catch (Exception ex)
                {
                    if (_config.StandardSettings.StandardMonitorSettings.UseLogging)
                    {
                        if (_config.StandardSettings.StandardMonitorSettings.UseDeveloperLog)
                        {
                            ErrorLogger.noteError("Window1.item_statusChanged: " + ex.Message, ErrorLogger.LogType.SYSTEM, _config.StandardSettings.StandardMonitorSettings.StoreInformationInDb);
                        }
                    }
                }
            });

            Dispatcher.BeginInvoke(item_statusHandler);
        }





        private void RemoveRarfileFromList_Click(object sender, RoutedEventArgs e)
        {
            RarFileViewItem selectedItem = (RarFileViewItem)RarfilesView.SelectedItem;

            if (selectedItem == null)
                return;

            foreach (Monitor monitor in monitorCollection)
            {
                if (monitor.MonitorID == selectedItem.MonitorID)
                {
                    // The file is identified by the row's path, which is the unpack directory
                    // taken from the archive, joined to its name with a backslash, and is passed
                    // to each monitor with the row's id.
                    monitor.banFile(selectedItem.Path + "\\" + selectedItem.Name);
                }
            }
        }
    }
}
