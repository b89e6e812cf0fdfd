// Stand-in for Windows.Devices.Enumeration.Pnp: the host is a Windows 10 device whose one root device has a Microsoft driver.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Devices.Enumeration.Pnp
{
    public enum PnpObjectType { Device = 3 }

    public sealed class PnpObject
    {
        // The device driver's version and provider properties.
        private static readonly Dictionary<string, object> s_driver = new Dictionary<string, object>
        {
            { "{A8B865DD-2E3D-4094-AD97-E593A70C75D6},3", "10.0.19041.1" },
            { "{A8B865DD-2E3D-4094-AD97-E593A70C75D6},9", "Microsoft" },
        };

        private PnpObject(IReadOnlyDictionary<string, object> properties)
        {
            Properties = properties;
        }

        public IReadOnlyDictionary<string, object> Properties { get; }

        /// <summary>The root device with the requested properties that it has.</summary>
        public static IAsyncOperation<PnpObjectCollection> FindAllAsync(PnpObjectType type, IEnumerable<string> requestedProperties, string aqsFilter)
        {
            // The real FindAllAsync queries the system's devices; this one ignores the type and
            // the filter and always returns one object, holding only those requested keys found in
            // the fixed table above.
            var properties = new Dictionary<string, object>();
            foreach (var key in requestedProperties)
            {
                if (s_driver.TryGetValue(key, out object value))
                {
                    properties[key] = value;
                }
            }
            var found = new PnpObjectCollection();
            found.m_items.Add(new PnpObject(properties));
            return Task.FromResult(found).AsAsyncOperation();
        }
    }

    public sealed class PnpObjectCollection : IReadOnlyList<PnpObject>
    {
        internal readonly List<PnpObject> m_items = new List<PnpObject>();

        internal PnpObjectCollection()
        {
        }

        public PnpObject this[int index] { get { return m_items[index]; } }
        public int Count { get { return m_items.Count; } }
        public IEnumerator<PnpObject> GetEnumerator() { return m_items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return m_items.GetEnumerator(); }
    }
}
