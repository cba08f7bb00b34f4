// Stand-in for the Windows registry (Microsoft.Win32.Registry, RegistryKey, RegistryValueKind),
// which throws PlatformNotSupportedException off Windows. Each key is a folder under the folder
// named by QUAMEDOR_REGISTRY_ROOT (default: <CommonApplicationData>/Alrelio/registry); its values
// and their kinds are kept in that folder's values.json. Names match without regard to case.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Microsoft.Win32
{
    public enum RegistryValueKind
    {
        String = 1,
        Binary = 3,
        DWord = 4,
        MultiString = 7,
        QWord = 11,
    }

    public static class Registry
    {
        public static readonly RegistryKey LocalMachine = new RegistryKey(
            Path.Combine(RootFolder(), "HKEY_LOCAL_MACHINE"), "HKEY_LOCAL_MACHINE", true);

        private static string RootFolder()
        {
            var root = Environment.GetEnvironmentVariable("QUAMEDOR_REGISTRY_ROOT");
            return string.IsNullOrEmpty(root) ? Path.Combine(MivoRia.SwellCommon.AppDataBasePath, "registry") : root;
        }
    }

    public sealed class RegistryKey : IDisposable
    {
        private sealed class StoredValue
        {
            [JsonConverter(typeof(JsonStringEnumConverter<RegistryValueKind>))]
            public RegistryValueKind Kind { get; set; }
            public JsonElement Data { get; set; }
        }

        // Guards the values.json files of every key in this process.
        private static readonly object _lock = new object();
        private readonly string _folder;
        private readonly bool _writable;

        public string Name { get; }

        internal RegistryKey(string folder, string name, bool writable)
        {
            _folder = folder;
            Name = name;
            _writable = writable;
        }

        private string FolderOf(string subKey) =>
            Path.Combine(_folder, Path.Combine(subKey.Split('\\', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.ToLowerInvariant()).ToArray()));

        public RegistryKey OpenSubKey(string name) => OpenSubKey(name, false);

        /// <summary>
        /// A null name is not checked here and fails in Split with a NullReferenceException, where
        /// the real OpenSubKey throws ArgumentNullException.
        /// </summary>
        public RegistryKey OpenSubKey(string name, bool writable)
        {
            var folder = FolderOf(name);
            return Directory.Exists(folder) ? new RegistryKey(folder, Name + "\\" + name, writable) : null;
        }

        public RegistryKey CreateSubKey(string name)
        {
            var folder = FolderOf(name);
            Directory.CreateDirectory(folder);
            return new RegistryKey(folder, Name + "\\" + name, true);
        }

        public object GetValue(string name)
        {
            lock (_lock)
            {
                return Load().TryGetValue(name ?? "", out var v) ? Decode(v) : null;
            }
        }

        public RegistryValueKind GetValueKind(string name)
        {
            lock (_lock)
            {
                if (!Load().TryGetValue(name ?? "", out var v))
                {
                    throw new IOException($"The value {name} does not exist in {Name}.");
                }
                return v.Kind;
            }
        }

        public string[] GetValueNames()
        {
            lock (_lock)
            {
                return Load().Keys.ToArray();
            }
        }

        public void SetValue(string name, object value, RegistryValueKind valueKind)
        {
            ArgumentNullException.ThrowIfNull(value);
            CheckWritable();
            // A value that does not convert to the kind comes out as the cast or conversion
            // exception itself here. The real RegistryKey.SetValue turns such failures into an
            // ArgumentException.
            object data = valueKind switch
            {
                RegistryValueKind.String => value.ToString(),
                RegistryValueKind.DWord => value is uint u ? unchecked((int)u) : Convert.ToInt32(value),
                RegistryValueKind.QWord => value is ulong ul ? unchecked((long)ul) : Convert.ToInt64(value),
                RegistryValueKind.Binary => (byte[])value,
                RegistryValueKind.MultiString => (string[])value,
                _ => throw new ArgumentException($"Value kind {valueKind} is not supported.")
            };
            lock (_lock)
            {
                var values = Load();
                values[name ?? ""] = new StoredValue { Kind = valueKind, Data = JsonSerializer.SerializeToElement(data, data.GetType()) };
                Save(values);
            }
        }

        public void DeleteValue(string name, bool throwOnMissingValue)
        {
            CheckWritable();
            lock (_lock)
            {
                var values = Load();
                if (!values.Remove(name ?? "") && throwOnMissingValue)
                {
                    throw new ArgumentException($"The value {name} does not exist in {Name}.");
                }
                Save(values);
            }
        }

        /// <summary>
        /// Disposing does nothing here, so a key stays usable afterwards. A disposed
        /// Microsoft.Win32.RegistryKey throws ObjectDisposedException on further use.
        /// </summary>
        public void Dispose()
        {
        }

        private void CheckWritable()
        {
            if (!_writable)
            {
                throw new UnauthorizedAccessException($"Cannot write to the registry key {Name}.");
            }
        }

        private static object Decode(StoredValue v) => v.Kind switch
        {
            RegistryValueKind.DWord => v.Data.GetInt32(),
            RegistryValueKind.QWord => v.Data.GetInt64(),
            RegistryValueKind.Binary => v.Data.GetBytesFromBase64(),
            RegistryValueKind.MultiString => v.Data.Deserialize<string[]>(),
            _ => v.Data.GetString()
        };

        private string ValuesFile => Path.Combine(_folder, "values.json");

        private Dictionary<string, StoredValue> Load()
        {
            if (!Directory.Exists(_folder))
            {
                throw new IOException($"The registry key {Name} has been deleted.");
            }
            var values = File.Exists(ValuesFile)
                ? JsonSerializer.Deserialize<Dictionary<string, StoredValue>>(File.ReadAllText(ValuesFile))
                : null;
            return new Dictionary<string, StoredValue>(values ?? new(), StringComparer.OrdinalIgnoreCase);
        }

        private void Save(Dictionary<string, StoredValue> values)
        {
            // Written aside and moved in place so a reader in another process never sees half a file.
            var temp = ValuesFile + "." + Environment.ProcessId + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(values));
            File.Move(temp, ValuesFile, true);
        }
    }
}
