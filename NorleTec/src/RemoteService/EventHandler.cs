using System;
using System.Collections.Specialized;
using System.Linq;
using Configuration;

namespace RemoteService
{
    /// <summary>
    /// Turns the remote web service's requests into events for the main window, and lists the
    /// monitors of the settings so that a caller knows their ids.
    /// </summary>
    public class EventHandler
    {
        public delegate void MonitorsEvent();

        public delegate void MonitorEvent(object argument);

        public event MonitorsEvent PauseAllMonitorsEvent;

        public event MonitorsEvent StartAllPausedMonitorsEvent;

        /// <summary>
        /// Raised with the monitor's id, an int.
        /// </summary>
        public event MonitorEvent StartMonitorEvent;

        /// <summary>
        /// Raised with the monitor's id, an int.
        /// </summary>
        public event MonitorEvent StopMonitorEvent;

        /// <summary>
        /// Raised with a string[] of the monitored folder, the unpack folder and the scan time.
        /// </summary>
        public event MonitorEvent AddNewMonitor;

        private readonly Settings settings;

        public EventHandler(Settings settings)
        {
            this.settings = settings;
        }

        /// <summary>
        /// Answers one request: pauseall, startall, start?id=N, stop?id=N,
        /// add?folder=F&amp;unpack=U&amp;time=T, or monitors (a line "id, tab, folder, tab, unpack
        /// folder" a monitor). A request that it cannot read raises nothing and throws.
        /// </summary>
        public string Handle(string command, NameValueCollection arguments)
        {
            switch (command)
            {
                case "pauseall":
                    Raise(PauseAllMonitorsEvent);
                    return "All monitors paused";
                case "startall":
                    Raise(StartAllPausedMonitorsEvent);
                    return "All paused monitors started";
                case "start":
                    Raise(StartMonitorEvent, int.Parse(Required(arguments, "id")));
                    return "Monitor started";
                case "stop":
                    Raise(StopMonitorEvent, int.Parse(Required(arguments, "id")));
                    return "Monitor stopped";
                case "add":
                    Raise(AddNewMonitor, new[] { Required(arguments, "folder"), Required(arguments, "unpack"), arguments["time"] });
                    return "Monitor added";
                case "monitors":
                    return string.Join("\n", settings.monitors.Select(m => string.Format("{0}\t{1}\t{2}", m.MonitorID, m.Root, m.UnpackFolder)));
                default:
                    throw new ArgumentException("Unknown request: " + command);
            }
        }

        private static string Required(NameValueCollection arguments, string name)
        {
            string value = arguments[name];
            if (string.IsNullOrEmpty(value))
                throw new ArgumentException("Missing argument: " + name);
            return value;
        }

        private static void Raise(MonitorsEvent raised)
        {
            if (raised != null)
                raised();
        }

        private static void Raise(MonitorEvent raised, object argument)
        {
            if (raised != null)
                raised(argument);
        }
    }
}
