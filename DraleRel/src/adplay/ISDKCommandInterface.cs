/*
 * Declares the command set a player implements. Every method but mraidSuccessfulView is
 * asynchronous and returns Task<bool>, covering errors, tracking by name, clicks and user actions,
 * opening URLs, orientation, custom close and privacy controls, expand and resize, video playback
 * and progress, and GDPR consent. Two read-write properties hold dialog state, an int result and a
 * CancellationTokenSource.
 */
#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace DraleRel.adplay
{
    internal interface ISDKCommandInterface
    {
        int DialogResult
        {
            get;
            set;
        }
        /// <summary>
        /// The source has a setter, so it can be replaced per dialog; code still holding a token
        /// from an older source won't see the new one cancelled.
        /// </summary>
        global::System.Threading.CancellationTokenSource CancelDialogSource
        {
            get;
            set;
        }
        global::System.Threading.Tasks.Task<bool> errorAsync(string errorMessage);
        global::System.Threading.Tasks.Task<bool> tpatAsync(string name);
        global::System.Threading.Tasks.Task<bool> actionAsync(ClickEvent.Action action);
        global::System.Threading.Tasks.Task<bool> userInteraction(string actionString);
        global::System.Threading.Tasks.Task<bool> actionWithValue(string actionString, string valueString);
        global::System.Threading.Tasks.Task<bool> playHTML5VideoAsync(string selector);
        /// <summary>
        /// url defaults to null here, while openAsync requires one; what a null url opens is up to
        /// the implementer.
        /// </summary>
        global::System.Threading.Tasks.Task<bool> openPrivacyAsync(string url = null);
        global::System.Threading.Tasks.Task<bool> openAsync(string url);
        global::System.Threading.Tasks.Task<bool> setOrientationPropertiesAsync(OrientationProperties properties);
        global::System.Threading.Tasks.Task<bool> useCustomCloseAsync(string value);
        global::System.Threading.Tasks.Task<bool> useCustomPrivacyAsync(string value);
        /// <summary>
        /// forceClose defaults to false, so a bare closeAsync() asks for the unforced close.
        /// </summary>
        global::System.Threading.Tasks.Task<bool> closeAsync(bool forceClose = false);
        global::System.Threading.Tasks.Task<bool> playVideoAsync(string url, string captionUrl);
        global::System.Threading.Tasks.Task<bool> expandAsync(ExpandProperties properties);
        global::System.Threading.Tasks.Task<bool> resizeAsync(ResizeProperties properties);
        global::System.Threading.Tasks.Task<bool> storePictureAsync(string url);
        global::System.Threading.Tasks.Task<bool> createCalendarEventAsync();
        global::System.Threading.Tasks.Task<bool> reportVideoPlayProgress(double progress, double percentComplete);
        global::System.Threading.Tasks.Task<bool> reportVideoPlayFinished();
        global::System.Threading.Tasks.Task<bool> isCloseBtnEnabledInWidgetView();
        global::System.Threading.Tasks.Task<bool> isFullVideoClickableInWidgetView();
        /// <summary>
        /// mraidSuccessfulView is the only synchronous method and returns a plain bool.
        /// </summary>
        bool mraidSuccessfulView();
        global::System.Threading.Tasks.Task<bool> RequestCloseWithAction(ClickEvent.Action extraAction);
        global::System.Threading.Tasks.Task<bool> setGdprConsent(string v);
    }
}
#pragma warning restore 108
#pragma warning restore 114
