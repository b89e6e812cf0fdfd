// Stand-in for Windows.ApplicationModel.Core and .Activation: the main view of the app that Application.Start runs, and its launch arguments.
using Windows.UI.Core;

namespace Windows.ApplicationModel.Core
{
    public static class CoreApplication
    {
        /// <summary>
        /// The view of the running (or last) app; before any app, its dispatcher refuses work.
        /// </summary>
        public static CoreApplicationView MainView { get; internal set; } = NoApp();

        private static CoreApplicationView NoApp()
        {
            var dispatcher = new CoreDispatcher();
            dispatcher.Stop();
            return new CoreApplicationView(new CoreWindow(dispatcher));
        }
    }

    public sealed class CoreApplicationView
    {
        internal CoreApplicationView(CoreWindow coreWindow)
        {
            CoreWindow = coreWindow;
        }

        public CoreWindow CoreWindow { get; }
    }
}

namespace Windows.ApplicationModel.Activation
{
    public sealed class LaunchActivatedEventArgs
    {
        internal LaunchActivatedEventArgs()
        {
        }

        public string Arguments { get; } = "";
    }
}
