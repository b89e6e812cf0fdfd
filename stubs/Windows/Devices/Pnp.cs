// Stand-in for Windows.Devices.Enumeration.Pnp: this machine has no Windows device drivers to list, so every search finds none.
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
        private PnpObject()
        {
        }

        public IReadOnlyDictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        /// <summary>An empty collection (so the library's Windows version probe answers "").</summary>
        public static IAsyncOperation<PnpObjectCollection> FindAllAsync(PnpObjectType type, IEnumerable<string> requestedProperties, string aqsFilter)
        {
            return Task.FromResult(new PnpObjectCollection()).AsAsyncOperation();
        }
    }

    public sealed class PnpObjectCollection : IReadOnlyList<PnpObject>
    {
        private readonly List<PnpObject> m_items = new List<PnpObject>();

        internal PnpObjectCollection()
        {
        }

        public PnpObject this[int index] { get { return m_items[index]; } }
        public int Count { get { return m_items.Count; } }
        public IEnumerator<PnpObject> GetEnumerator() { return m_items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return m_items.GetEnumerator(); }
    }
}
