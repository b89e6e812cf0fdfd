#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace DraleRel.UI
{
    /// <summary>
    /// A XAML UserControl, so it lives in the visual tree and must be touched from the UI thread
    /// despite the Both threading model.
    /// </summary>
    [global::Windows.Foundation.Metadata.Version(100990976)]
    [global::Windows.Foundation.Metadata.Activatable(100990976)]
    [global::Windows.Foundation.Metadata.MarshalingBehavior(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
    [global::Windows.Foundation.Metadata.Threading(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
    public sealed class ZentezaAdControl : global::Windows.UI.Xaml.Controls.UserControl, global::DraleRel.UI.IZentezaAdControlClass, global::Windows.Foundation.IStringable
    {
        // Constructors
        public extern ZentezaAdControl();
        // Methods
        public extern bool IsAdPlayable();
        /// <summary>
        /// Loads for the control's own Placement, so set Placement before calling.
        /// </summary>
        public extern void LoadAd();
        /// <summary>
        /// Async so the caller can await the end of play without blocking the UI thread.
        /// </summary>
        public extern global::Windows.Foundation.IAsyncOperation<string> PlayAdAsync();
        extern string global::Windows.Foundation.IStringable.ToString();
        // Events
        public extern event global::System.EventHandler<global::DraleRel.DiagnosticLogEvent> Diagnostic;

        public extern event global::System.EventHandler<global::DraleRel.AdEndEventArgs> OnAdEnd;

        /// <summary>
        /// Fires when playability flips, letting callers avoid polling IsAdPlayable.
        /// </summary>
        public extern event global::System.EventHandler<global::DraleRel.AdPlayableEventArgs> OnAdPlayableChanged;

        public extern event global::System.EventHandler<global::DraleRel.AdEventArgs> OnAdStart;

        public extern event global::System.EventHandler<global::DraleRel.ConfigEventArgs> OnInitCompleted;

        public extern event global::System.EventHandler<global::DraleRel.AdViewEventArgs> OnVideoView;

        // Properties
        public extern global::DraleRel.AdConfig AdConfig
        {
            get;
            [param: global::System.Runtime.InteropServices.In]
            set;
        }
        /// <summary>
        /// ApiEndpoint and AppID are plain strings with no shown validation.
        /// </summary>
        public extern string ApiEndpoint
        {
            get;
            [param: global::System.Runtime.InteropServices.In]
            set;
        }
        public extern string AppID
        {
            get;
            [param: global::System.Runtime.InteropServices.In]
            set;
        }
        public extern bool CleanStart
        {
            get;
            [param: global::System.Runtime.InteropServices.In]
            set;
        }
        public extern string IncentivizedDialogBody
        {
            get;
            [param: global::System.Runtime.InteropServices.In]
            set;
        }
        public extern string IncentivizedDialogCloseButton
        {
            get;
            [param: global::System.Runtime.InteropServices.In]
            set;
        }
        public extern string IncentivizedDialogContinueButton
        {
            get;
            [param: global::System.Runtime.InteropServices.In]
            set;
        }
        public extern string IncentivizedDialogTitle
        {
            get;
            [param: global::System.Runtime.InteropServices.In]
            set;
        }
        public extern string Placement
        {
            get;
            [param: global::System.Runtime.InteropServices.In]
            set;
        }
        /// <summary>
        /// Kept apart from Placement; setting one does not change the other in the shown code.
        /// </summary>
        public extern string Placements
        {
            get;
            [param: global::System.Runtime.InteropServices.In]
            set;
        }
        public extern bool SoundEnabled
        {
            get;
            [param: global::System.Runtime.InteropServices.In]
            set;
        }
        public extern string UserId
        {
            get;
            [param: global::System.Runtime.InteropServices.In]
            set;
        }
    }
}
#pragma warning restore 108
#pragma warning restore 114
