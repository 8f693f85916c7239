// Stand-in for WMI's System.Management, which Mono implements only as NotImplementedException.
// Only the members the program calls. WMI instances come from files: <temp>/wmi/<WMI class>/
// <instance>, one Property=Value a line. The event watcher raises EventArrived when a
// Win32_LogicalDisk instance comes or goes, as Win32_VolumeChangeEvent does for volumes.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    internal static class Repository
    {
        private static readonly string root = Path.Combine(Path.GetTempPath(), "wmi");

        /// <summary>
        /// The instance files of a WMI class, leaving out those being written (".name"); class
        /// names are not case-sensitive.
        /// </summary>
        internal static string[] Instances(string className)
        {
            if (!Directory.Exists(root))
            {
                return new string[0];
            }
            string folder = Directory.GetDirectories(root)
                .FirstOrDefault(d => string.Equals(Path.GetFileName(d), className, StringComparison.OrdinalIgnoreCase));
            return folder == null ? new string[0] : Directory.GetFiles(folder)
                .Where(f => !Path.GetFileName(f).StartsWith(".")).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string className;

        /// <summary>
        /// Takes a WQL query of the form "SELECT * FROM class".
        /// </summary>
        public ManagementObjectSearcher(string queryString)
        {
            className = Regex.Match(queryString, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
        }

        public ManagementBaseObject[] Get()
        {
            return Repository.Instances(className).Select(f => new ManagementBaseObject(File.ReadAllLines(f))).ToArray();
        }

        public void Dispose()
        { }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal ManagementBaseObject(string[] lines)
        {
            foreach (string line in lines)
            {
                int i = line.IndexOf('=');
                if (i > 0)
                {
                    properties[line.Substring(0, i)] = line.Substring(i + 1);
                }
            }
        }

        /// <summary>
        /// The property's value, or null when the instance does not have it.
        /// </summary>
        public object this[string propertyName]
        {
            get { return properties.TryGetValue(propertyName, out string value) ? value : null; }
        }
    }

    /// <summary>
    /// The watcher below knows only volume changes, so the query is not read.
    /// </summary>
    public class WqlEventQuery
    {
        public WqlEventQuery(string queryOrEventClassName)
        { }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class EventArrivedEventArgs : EventArgs
    { }

    public class ManagementEventWatcher : IDisposable
    {
        private const int POLL_INTERVAL = 500;

        private readonly object pollLock = new object();
        private Timer timer;
        private string volumes;

        public WqlEventQuery Query { get; set; }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            volumes = Volumes();
            timer = new Timer(Poll, null, POLL_INTERVAL, POLL_INTERVAL);
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }

        public void Dispose()
        {
            Stop();
        }

        private static string Volumes()
        {
            return string.Join("\n", Repository.Instances("Win32_LogicalDisk"));
        }

        private void Poll(object state)
        {
            lock (pollLock)
            {
                string now = Volumes();
                if (now == volumes)
                {
                    return;
                }
                volumes = now;
            }
            EventArrived?.Invoke(this, new EventArrivedEventArgs());
        }
    }
}
