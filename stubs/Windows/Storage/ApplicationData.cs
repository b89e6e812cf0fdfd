// Stand-in for Windows.Storage app data: the local folder is a folder of this machine, the local settings a JSON file in it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Windows.Foundation.Collections;

namespace Windows.Storage
{
    public sealed class ApplicationData
    {
        /// <summary>Names the local folder; unset, it is &lt;temp&gt;/DraleRel/LocalState.</summary>
        internal const string LocalFolderVariable = "DRALEREL_LOCAL_FOLDER";
        /// <summary>The local settings file, in the local folder (a name the library does not use).</summary>
        internal const string SettingsFileName = "LocalSettings.json";

        private static readonly object s_lock = new object();
        private static ApplicationData s_current;

        private readonly string m_localPath;
        private ApplicationDataContainer m_localSettings;

        private ApplicationData(string localPath)
        {
            m_localPath = localPath;
        }

        /// <summary>Reads DRALEREL_LOCAL_FOLDER on each access: a new instance when it names another folder.</summary>
        public static ApplicationData Current
        {
            get
            {
                string env = Environment.GetEnvironmentVariable(LocalFolderVariable);
                string path = string.IsNullOrEmpty(env) ? Path.Combine(Path.GetTempPath(), "DraleRel", "LocalState") : env;
                path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
                lock (s_lock)
                {
                    // Changing the variable swaps in a new instance whose LocalSettings is
                    // reloaded from the new folder's file, whereas the real LocalFolder is always
                    // the app package's own local folder.
                    if (s_current == null || s_current.m_localPath != path)
                        s_current = new ApplicationData(path);
                    return s_current;
                }
            }
        }

        /// <summary>Created on demand.</summary>
        public StorageFolder LocalFolder
        {
            get
            {
                Directory.CreateDirectory(m_localPath);
                return new StorageFolder(m_localPath);
            }
        }

        /// <summary>Loaded from the settings file on first access; every change is written back at once.</summary>
        public ApplicationDataContainer LocalSettings
        {
            get
            {
                lock (s_lock)
                {
                    return m_localSettings ?? (m_localSettings = new ApplicationDataContainer(new SettingsValues(Path.Combine(m_localPath, SettingsFileName))));
                }
            }
        }
    }

    public sealed class ApplicationDataContainer
    {
        internal ApplicationDataContainer(IPropertySet values)
        {
            Values = values;
        }

        public IPropertySet Values { get; }
    }

    /// <summary>
    /// Settings values (strings, bools, numbers), thread-safe. A missing key reads as null and setting null removes it,
    /// like the real container. On reload, integers come back as long and other numbers as double.
    /// </summary>
    internal sealed class SettingsValues : IPropertySet
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
        private readonly string m_file;

        internal SettingsValues(string file)
        {
            m_file = file;
            Load();
        }

        private void Load()
        {
            try
            {
                using (var doc = JsonDocument.Parse(File.ReadAllText(m_file)))
                {
                    foreach (var p in doc.RootElement.EnumerateObject())
                    {
                        var v = p.Value;
                        string raw = v.GetRawText();
                        long l;
                        // Values come back by their JSON kind only, whereas the real container
                        // gives back the type that was stored. A number with no '.', 'e' or 'E'
                        // that fits a long reloads as long, so an int 5 becomes long 5, and other
                        // numbers reload as double. JSON null, arrays and objects are skipped.
                        if (v.ValueKind == JsonValueKind.String)
                            m_values[p.Name] = v.GetString();
                        else if (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False)
                            m_values[p.Name] = v.GetBoolean();
                        else if (v.ValueKind == JsonValueKind.Number)
                            m_values[p.Name] = raw.IndexOfAny(new[] { '.', 'e', 'E' }) < 0 && v.TryGetInt64(out l) ? (object)l : v.GetDouble();
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is JsonException || e is InvalidOperationException)
            {
                // No file yet (or not a JSON object): start empty.
            }
        }

        /// <summary>Called under the lock: the whole set, through a temporary file.</summary>
        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(m_file));
            string temp = m_file + ".tmp";
            using (var stream = File.Create(temp))
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
            {
                writer.WriteStartObject();
                foreach (var p in m_values)
                {
                    writer.WritePropertyName(p.Key);
                    if (p.Value is string)
                        writer.WriteStringValue((string)p.Value);
                    else if (p.Value is bool)
                        writer.WriteBooleanValue((bool)p.Value);
                    else if (p.Value is double || p.Value is float)
                    {
                        // Written with a decimal point, so that it reloads as a double.
                        string text = Convert.ToDouble(p.Value).ToString("R", CultureInfo.InvariantCulture);
                        // For example, 2.0 formats as "2", so ".0" is added and the value reloads
                        // as double 2.0 rather than long 2. The value 1E+20 already has an E and
                        // is kept as it is.
                        writer.WriteRawValue(text.IndexOfAny(new[] { '.', 'E' }) < 0 ? text + ".0" : text);
                    }
                    else
                        writer.WriteNumberValue(Convert.ToInt64(p.Value));
                }
                writer.WriteEndObject();
            }
            File.Move(temp, m_file, true);
        }

        private static object Check(object value)
        {
            // Ulong, char, DateTimeOffset, TimeSpan, Guid, Point, Size, Rect and composite values
            // throw here, though the real settings container stores them.
            switch (Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.String: case TypeCode.Boolean: case TypeCode.Double: case TypeCode.Single:
                case TypeCode.SByte: case TypeCode.Byte: case TypeCode.Int16: case TypeCode.UInt16:
                case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Int64:
                    return value;
                default:
                    throw new ArgumentException("Data of this type is not supported: " + value.GetType());
            }
        }

        public object this[string key]
        {
            get
            {
                lock (m_values)
                {
                    object v;
                    return m_values.TryGetValue(key, out v) ? v : null;
                }
            }
            set
            {
                lock (m_values)
                {
                    if (value == null)
                        m_values.Remove(key);
                    else
                        m_values[key] = Check(value);
                    Save();
                }
            }
        }

        public void Add(string key, object value)
        {
            lock (m_values)
            {
                m_values.Add(key, Check(value));
                Save();
            }
        }

        public bool Remove(string key)
        {
            lock (m_values)
            {
                bool removed = m_values.Remove(key);
                if (removed)
                    Save();
                return removed;
            }
        }

        public void Clear()
        {
            lock (m_values)
            {
                m_values.Clear();
                Save();
            }
        }

        public ICollection<string> Keys { get { lock (m_values) return new List<string>(m_values.Keys); } }
        public ICollection<object> Values { get { lock (m_values) return new List<object>(m_values.Values); } }
        public int Count { get { lock (m_values) return m_values.Count; } }
        public bool IsReadOnly { get { return false; } }
        public bool ContainsKey(string key) { lock (m_values) return m_values.ContainsKey(key); }
        public bool TryGetValue(string key, out object value) { lock (m_values) return m_values.TryGetValue(key, out value); }
        public void Add(KeyValuePair<string, object> item) { Add(item.Key, item.Value); }
        public bool Contains(KeyValuePair<string, object> item) { lock (m_values) return ((ICollection<KeyValuePair<string, object>>)m_values).Contains(item); }
        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) { lock (m_values) ((ICollection<KeyValuePair<string, object>>)m_values).CopyTo(array, arrayIndex); }
        public bool Remove(KeyValuePair<string, object> item) { lock (m_values) return Contains(item) && Remove(item.Key); }
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() { lock (m_values) return new List<KeyValuePair<string, object>>(m_values).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
