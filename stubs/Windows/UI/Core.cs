// Stand-in for Windows.UI.Core: one dispatcher loop per app, run on the thread that called Application.Start.
using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.UI.Core
{
    public enum CoreDispatcherPriority
    {
        Normal = 0,
    }

    public enum CoreWindowActivationState
    {
        Deactivated = 1,
    }

    public delegate void DispatchedHandler();

    public sealed class CoreDispatcher
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private Thread thread;

        /// <summary>
        /// The dispatcher of the app that runs now, or null.
        /// </summary>
        internal static CoreDispatcher Running;

        public bool HasThreadAccess => thread == Thread.CurrentThread;

        public IAsyncAction RunAsync(CoreDispatcherPriority priority, DispatchedHandler agileCallback)
        {
            return Invoke(() => agileCallback()).AsAsyncAction();
        }

        /// <summary>
        /// Queues the action; the task ends when it ran (faulted if it threw or the app has exited).
        /// </summary>
        internal Task Invoke(Action action)
        {
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            if (!Post(() =>
                {
                    try
                    {
                        action();
                        done.SetResult();
                    }
                    catch (Exception e)
                    {
                        done.SetException(e);
                    }
                }))
            {
                done.SetException(new InvalidOperationException("The app has exited."));
            }
            return done.Task;
        }

        internal bool Post(Action action)
        {
            try
            {
                queue.Add(action);
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs the action on the running app's UI thread, or on a thread-pool thread when no app runs.
        /// </summary>
        internal static void PostToUI(Action action)
        {
            var dispatcher = Running;
            if (dispatcher == null || !dispatcher.Post(action))
            {
                ThreadPool.QueueUserWorkItem(_ => action());
            }
        }

        /// <summary>
        /// Runs queued work on the calling thread until Stop. An exception that handled does not
        /// accept ends the loop and is thrown from here.
        /// </summary>
        internal void Run(Func<Exception, bool> handled)
        {
            var previous = SynchronizationContext.Current;
            thread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(new DispatcherContext(this));
            try
            {
                foreach (var action in queue.GetConsumingEnumerable())
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        if (!handled(e))
                        {
                            queue.CompleteAdding();
                            ExceptionDispatchInfo.Capture(e).Throw();
                        }
                    }
                }
            }
            finally
            {
                thread = null;
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        internal void Stop()
        {
            queue.CompleteAdding();
        }

        /// <summary>
        /// Sends await continuations of UI-thread code back to the loop.
        /// </summary>
        private sealed class DispatcherContext : SynchronizationContext
        {
            private readonly CoreDispatcher dispatcher;

            internal DispatcherContext(CoreDispatcher dispatcher)
            {
                this.dispatcher = dispatcher;
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                dispatcher.Post(() => d(state));
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }
    }

    public sealed class CoreWindow
    {
        internal CoreWindow(CoreDispatcher dispatcher)
        {
            Dispatcher = dispatcher;
        }

        public CoreDispatcher Dispatcher { get; }

        /// <summary>
        /// There is no pointer: always the origin.
        /// </summary>
        public Point PointerPosition => new Point(0, 0);

#pragma warning disable CS0067 // no window activation happens in the stand-in
        public event TypedEventHandler<CoreWindow, WindowActivatedEventArgs> Activated;
#pragma warning restore CS0067
    }

    public sealed class WindowActivatedEventArgs
    {
        public CoreWindowActivationState WindowActivationState { get; internal set; }
    }
}
