// Stand-in for Windows.ApplicationModel: the package version (the entry assembly's) and the suspending event's arguments.
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace Windows.ApplicationModel
{
    public delegate void SuspendingEventHandler(object sender, SuspendingEventArgs e);

    public sealed class Package
    {
        private static readonly Package s_current = new Package();

        private Package()
        {
        }

        public static Package Current { get { return s_current; } }

        public PackageId Id { get; } = new PackageId();
    }

    public sealed class PackageId
    {
        internal PackageId()
        {
            // The real PackageId reads its version from the app package; this one takes the entry
            // assembly's, each part clamped to 0–65535, and leaves Version at its default when
            // there is no entry assembly.
            var version = Assembly.GetEntryAssembly()?.GetName().Version;
            if (version != null)
                Version = new PackageVersion { Major = Part(version.Major), Minor = Part(version.Minor), Build = Part(version.Build) };
        }

        private static ushort Part(int value)
        {
            return (ushort)(value < 0 ? 0 : value > ushort.MaxValue ? ushort.MaxValue : value);
        }

        public PackageVersion Version { get; }
    }

    /// <summary>
    /// Lacks the Revision field of the real PackageVersion.
    /// </summary>
    public struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
    }

    /// <summary>Made by the host that raises Suspending.</summary>
    public sealed class SuspendingEventArgs
    {
        public SuspendingOperation SuspendingOperation { get; } = new SuspendingOperation();
    }

    public sealed class SuspendingOperation
    {
        private readonly List<SuspendingDeferral> m_deferrals = new List<SuspendingDeferral>();

        internal SuspendingOperation()
        {
        }

        public SuspendingDeferral GetDeferral()
        {
            var deferral = new SuspendingDeferral();
            lock (m_deferrals)
                m_deferrals.Add(deferral);
            return deferral;
        }

        /// <summary>Stand-in hook: ends when every deferral taken so far is completed (at once when none was taken).</summary>
        public Task Completion
        {
            get
            {
                lock (m_deferrals)
                    return Task.WhenAll(m_deferrals.ConvertAll(d => d.Completion));
            }
        }
    }

    public sealed class SuspendingDeferral
    {
        private readonly TaskCompletionSource<bool> m_completed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        internal SuspendingDeferral()
        {
        }

        public void Complete()
        {
            m_completed.TrySetResult(true);
        }

        /// <summary>Stand-in hook: ends when Complete is called.</summary>
        public Task Completion { get { return m_completed.Task; } }
    }
}
