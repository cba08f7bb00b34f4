// Stand-in for the System.Management package (WMI), compiled on systems other than Windows.
// ManagementEventWatcher answers the volume queries of ServiceWorker: with a WqlEventQuery
// "SELECT * FROM __InstanceCreationEvent (or __InstanceDeletionEvent) WITHIN n WHERE TargetInstance
// ISA 'Win32_Volume'" it looks at the mounted volumes every n seconds and raises EventArrived once
// for each volume mounted (creation) or removed (deletion) since the last look. Volumes are the
// mounted fixed and removable file systems, as Win32Interop.GetVolumeMappings names them off Windows.
// No WMI classes exist here: ManagementObjectSearcher.Get throws PlatformNotSupportedException, as
// the package does off Windows. Only the members the service uses.
using System.Globalization;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class WqlEventQuery
    {
        public WqlEventQuery(string queryOrEventClassName)
        {
            QueryString = queryOrEventClassName;
        }

        public string QueryString { get; }
    }

    public class ManagementEventWatcher : IDisposable
    {
        private static readonly Regex _volumeQuery = new Regex(
            @"^\s*SELECT \* FROM __Instance(Creation|Deletion)Event WITHIN (\d+(?:\.\d+)?)\s+WHERE TargetInstance ISA 'Win32_Volume'\s*$",
            RegexOptions.IgnoreCase);

        private readonly object _lock = new object();
        private readonly WqlEventQuery _query;
        private Timer _timer;
        private HashSet<string> _volumes;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            _query = query;
        }

        public event EventHandler EventArrived;

        public void Start()
        {
            var match = _volumeQuery.Match(_query.QueryString);
            if (!match.Success)
            {
                throw new PlatformNotSupportedException("Only volume creation and deletion events can be watched here: " + _query.QueryString);
            }
            bool creation = match.Groups[1].Value.Equals("Creation", StringComparison.OrdinalIgnoreCase);
            var within = TimeSpan.FromSeconds(double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture));
            lock (_lock)
            {
                _timer?.Dispose();
                _volumes = MountedVolumes();
                _timer = new Timer(_ => Look(creation), null, within, within);
            }
        }

        /// <summary>Once Stop returns, no event is raised until the next Start.</summary>
        public void Stop()
        {
            lock (_lock)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void Look(bool creation)
        {
            lock (_lock)
            {
                if (_timer == null)
                {
                    return;
                }
                var now = MountedVolumes();
                var changed = creation ? now.Except(_volumes) : _volumes.Except(now);
                _volumes = now;
                foreach (var volume in changed)
                {
                    EventArrived?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        private static HashSet<string> MountedVolumes() => DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable)
            .Select(d => d.Name)
            .ToHashSet();
    }

    public class SelectQuery
    {
        public SelectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly SelectQuery _query;

        public ManagementObjectSearcher(string queryString) : this(new SelectQuery(queryString))
        {
        }

        public ManagementObjectSearcher(SelectQuery query)
        {
            _query = query;
        }

        public IEnumerable<ManagementObject> Get() =>
            throw new PlatformNotSupportedException("No WMI classes can be queried here: " + _query.QueryString);

        public void Dispose()
        {
        }
    }

    /// <summary>An instance of a WMI class; none is made here, since Get throws.</summary>
    public class ManagementObject
    {
        private ManagementObject()
        {
        }

        public Dictionary<string, PropertyData> Properties { get; } = new Dictionary<string, PropertyData>();

        public object this[string propertyName] => Properties[propertyName].Value;
    }

    public class PropertyData
    {
        public object Value { get; }
    }

    public static class ManagementDateTimeConverter
    {
        /// <summary>Never reached here: no ManagementObject is made, since Get throws.</summary>
        public static DateTime ToDateTime(string dmtfDate) =>
            throw new PlatformNotSupportedException("No WMI dates can be converted here: " + dmtfDate);
    }
}
