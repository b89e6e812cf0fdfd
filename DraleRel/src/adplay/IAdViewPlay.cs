/*
 * Declares an ad player with members to initialize it for a config, publisher view and placement,
 * to load an AdBundle in an AdSession, and to play, pause and size it, plus an OnStartEnd event;
 * it extends IDisposable, so its owner should dispose it.
 */
#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace DraleRel.adplay
{
    internal interface IAdViewPlay : global::System.IDisposable
    {
        event global::System.EventHandler<StartEndEvent> OnStartEnd;
        /// <summary>
        /// timeout defaults to null, so callers may omit it; how a null or elapsed timeout is
        /// treated is left to the implementer.
        /// </summary>
        global::System.Threading.Tasks.Task<bool> LoadAdAsync(
            AdBundle ad,
            AdSession session,
            global::System.Nullable<global::System.TimeSpan> timeout = default(global::System.Nullable<global::System.TimeSpan>));
        global::System.Threading.Tasks.Task<bool> PlayAd();
        bool EndUnexpectedly
        {
            get;
        }
        bool IsStreaming
        {
            get;
        }
        AdBundle Ad
        {
            get;
        }
        AdContext AdContext
        {
            get;
        }
        global::Windows.UI.Xaml.Controls.Page Page
        {
            get;
        }
        string Placement
        {
            get;
        }
        global::System.Threading.Tasks.Task Initialize(
            AdConfig config,
            global::Windows.UI.Xaml.UIElement publisherView,
            string placement);
        bool PauseVideo(bool pause);
        void SetAdDimensions(int width, int height);
    }
}
#pragma warning restore 108
#pragma warning restore 114
