// Stand-in for Windows.UI.ViewManagement: the app's view is always landscape.
namespace Windows.UI.ViewManagement
{
    public enum ApplicationViewOrientation { Landscape = 0, Portrait = 1 }

    public sealed class ApplicationView
    {
        private ApplicationView()
        {
        }

        public static ApplicationView GetForCurrentView()
        {
            return new ApplicationView();
        }

        /// <summary>
        /// This is fixed here, whereas in Windows it follows the window's shape.
        /// </summary>
        public ApplicationViewOrientation Orientation => ApplicationViewOrientation.Landscape;
    }
}
