// Stand-in for System.Runtime.InteropServices.WindowsRuntime: buffers over byte arrays and the event token table.
using System.Collections.Generic;
using System.Threading;
using Windows.Storage.Streams;

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        /// <summary>A buffer over the array itself, not a copy.</summary>
        public static IBuffer AsBuffer(this byte[] source)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            return new ArrayBuffer(source);
        }

        /// <summary>A copy of the bytes.</summary>
        public static byte[] ToArray(this IBuffer source)
        {
            // Unlike the library's ToArray, which accepts any IBuffer, this one casts to
            // ArrayBuffer. A buffer made by anything other than AsBuffer therefore throws
            // InvalidCastException here, and a null buffer throws NullReferenceException rather
            // than ArgumentNullException.
            return (byte[])((ArrayBuffer)source).Data.Clone();
        }
    }

    public struct EventRegistrationToken : IEquatable<EventRegistrationToken>
    {
        internal readonly long Value;

        internal EventRegistrationToken(long value)
        {
            Value = value;
        }

        public bool Equals(EventRegistrationToken other) { return Value == other.Value; }
        public override bool Equals(object obj) { return obj is EventRegistrationToken && Equals((EventRegistrationToken)obj); }
        public override int GetHashCode() { return Value.GetHashCode(); }
        public static bool operator ==(EventRegistrationToken left, EventRegistrationToken right) { return left.Equals(right); }
        public static bool operator !=(EventRegistrationToken left, EventRegistrationToken right) { return !left.Equals(right); }
    }

    /// <summary>The handlers of one event by token, in the order added; thread-safe.</summary>
    public sealed class EventRegistrationTokenTable<T> where T : class
    {
        private readonly List<KeyValuePair<EventRegistrationToken, T>> m_handlers = new List<KeyValuePair<EventRegistrationToken, T>>();
        private long m_lastToken;
        private volatile T m_invocationList;

        /// <summary>The handlers combined into one delegate, or null when there are none.</summary>
        public T InvocationList { get { return m_invocationList; } }

        public static EventRegistrationTokenTable<T> GetOrCreateEventRegistrationTokenTable(ref EventRegistrationTokenTable<T> refEventTable)
        {
            if (refEventTable == null)
                Interlocked.CompareExchange(ref refEventTable, new EventRegistrationTokenTable<T>(), null);
            return refEventTable;
        }

        public EventRegistrationToken AddEventHandler(T handler)
        {
            if (handler == null)
                return default(EventRegistrationToken);
            lock (m_handlers)
            {
                var token = new EventRegistrationToken(++m_lastToken);
                m_handlers.Add(new KeyValuePair<EventRegistrationToken, T>(token, handler));
                Combine();
                return token;
            }
        }

        public void RemoveEventHandler(EventRegistrationToken token)
        {
            lock (m_handlers)
            {
                int i = m_handlers.FindIndex(p => p.Key == token);
                if (i >= 0)
                {
                    m_handlers.RemoveAt(i);
                    Combine();
                }
            }
        }

        /// <summary>Removes the handler added last that equals this one.</summary>
        public void RemoveEventHandler(T handler)
        {
            if (handler == null)
                return;
            lock (m_handlers)
            {
                int i = m_handlers.FindLastIndex(p => p.Value.Equals(handler));
                if (i >= 0)
                {
                    m_handlers.RemoveAt(i);
                    Combine();
                }
            }
        }

        private void Combine()
        {
            Delegate combined = null;
            foreach (var p in m_handlers)
                combined = Delegate.Combine(combined, (Delegate)(object)p.Value);
            m_invocationList = (T)(object)combined;
        }
    }
}
