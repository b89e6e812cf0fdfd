// Stand-in for the Windows.UI.Xaml app host: Application.Start runs the UI thread (a dispatcher loop), Window and DispatcherTimer belong to it.
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.ApplicationModel.Core;
using Windows.Foundation;
using Windows.UI.Core;

namespace Windows.UI.Xaml
{
    public delegate void ApplicationInitializationCallback(ApplicationInitializationCallbackParams p);
    public delegate void UnhandledExceptionEventHandler(object sender, UnhandledExceptionEventArgs e);

    public sealed class ApplicationInitializationCallbackParams
    {
        internal ApplicationInitializationCallbackParams()
        {
        }
    }

    public sealed class UnhandledExceptionEventArgs
    {
        internal UnhandledExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
        public bool Handled { get; set; }
    }

    public class Application
    {
        private static Application current;
        private readonly CoreDispatcher dispatcher;

        public Application()
        {
            dispatcher = CoreDispatcher.Running;
            current = this;
        }

        /// <summary>
        /// Throws when no app has been started, as outside a XAML app.
        /// </summary>
        public static Application Current => current ?? throw new InvalidOperationException("No XAML Application is running.");

        public event SuspendingEventHandler Suspending;
        public event EventHandler<object> Resuming;
        public event UnhandledExceptionEventHandler UnhandledException;

        /// <summary>
        /// Runs the UI thread on the calling thread: the callback (which constructs the app) and
        /// OnLaunched run on it, then queued work, until Exit. An exception that no
        /// UnhandledException handler marks handled ends the app and is thrown from here.
        /// </summary>
        public static void Start(ApplicationInitializationCallback callback)
        {
            var dispatcher = new CoreDispatcher();
            var coreWindow = new CoreWindow(dispatcher);
            CoreApplication.MainView = new CoreApplicationView(coreWindow);
            Window.Current = new Window(coreWindow);
            CoreDispatcher.Running = dispatcher;
            dispatcher.Post(() =>
            {
                callback(new ApplicationInitializationCallbackParams());
                Current.OnLaunched(new LaunchActivatedEventArgs());
            });
            try
            {
                dispatcher.Run(OnUnhandledException);
            }
            finally
            {
                CoreDispatcher.Running = null;
                current = null;
                Window.Current = null;
            }
        }

        protected virtual void OnLaunched(LaunchActivatedEventArgs args)
        {
        }

        public void Exit()
        {
            dispatcher?.Stop();
        }

        /// <summary>
        /// Stand-in hook: the host suspends the app. Suspending is raised on the UI thread; the
        /// task ends when the handlers ran and every deferral they took is completed.
        /// </summary>
        public Task RaiseSuspending()
        {
            var args = new SuspendingEventArgs();
            return dispatcher.Invoke(() => Suspending?.Invoke(this, args))
                .ContinueWith(t => t.IsFaulted ? t : args.SuspendingOperation.Completion, TaskScheduler.Default).Unwrap();
        }

        /// <summary>
        /// Stand-in hook: the host resumes the app. Resuming is raised on the UI thread; the task
        /// ends when the handlers ran.
        /// </summary>
        public Task RaiseResuming()
        {
            return dispatcher.Invoke(() => Resuming?.Invoke(this, null));
        }

        private static bool OnUnhandledException(Exception exception)
        {
            var app = current;
            if (app == null)
            {
                return false;
            }
            var args = new UnhandledExceptionEventArgs(exception);
            app.UnhandledException?.Invoke(app, args);
            return args.Handled;
        }
    }

    public sealed class Window
    {
        private UIElement content;

        internal Window(CoreWindow coreWindow)
        {
            CoreWindow = coreWindow;
            var size = (Environment.GetEnvironmentVariable("DRALEREL_WINDOW_SIZE") ?? "1280x720").Split('x');
            Bounds = new Rect(0, 0, double.Parse(size[0]), double.Parse(size[1]));
        }

        /// <summary>
        /// The window of the running app (null when none runs).
        /// </summary>
        public static Window Current { get; internal set; }

        public CoreWindow CoreWindow { get; }

        /// <summary>
        /// From DRALEREL_WINDOW_SIZE ("WxH"), default 1280x720.
        /// </summary>
        public Rect Bounds { get; }

        public UIElement Content
        {
            get => content;
            set
            {
                if (value == content)
                {
                    return;
                }
                UIElement.Adopt(null, value);
                UIElement.Release(content);
                content = value;
            }
        }
    }

    /// <summary>
    /// Ticks on the UI thread of the app that runs when Start is called (on a timer thread when none runs).
    /// </summary>
    public class DispatcherTimer
    {
        private Timer timer;

        public TimeSpan Interval { get; set; }
        public bool IsEnabled => timer != null;

        public event EventHandler<object> Tick;

        public void Start()
        {
            Stop();
            var dispatcher = CoreDispatcher.Running;
            var interval = Interval > TimeSpan.Zero ? Interval : TimeSpan.FromMilliseconds(1);
            Timer t = null;
            t = new Timer(_ =>
            {
                if (dispatcher == null)
                {
                    OnTick(t);
                }
                else if (!dispatcher.Post(() => OnTick(t)))
                {
                    t.Dispose();
                }
            });
            timer = t;
            t.Change(interval, interval);
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }

        private void OnTick(Timer t)
        {
            if (timer == t)
            {
                Tick?.Invoke(this, null);
            }
        }
    }
}
