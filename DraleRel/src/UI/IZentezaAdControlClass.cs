/*
 * Declares the Windows Runtime contract of the ad control: three methods to check, load and play
 * an ad, six events for diagnostics and the ad's lifecycle, and settable properties for
 * configuration, endpoint, app and user ids, placement, incentivized dialog text, sound and a
 * clean start. ExclusiveTo ties it to ZentezaAdControl alone. None of the three methods takes an
 * argument, unlike the IZentezaAdClass counterparts, which take a placement.
 */
#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace DraleRel.UI
{
    /// <summary>
    /// Default interface of ZentezaAdControl; its Guid and member order fix the binary layout
    /// callers depend on.
    /// </summary>
    [global::Windows.Foundation.Metadata.ExclusiveTo(typeof(global::DraleRel.UI.ZentezaAdControl))]
    [global::Windows.Foundation.Metadata.Guid(0x552A7A75, 0x1E5B, 0x5B23, 0x5F, 0x47, 0xCA, 0xDC, 0x16, 0x4D, 0x75, 0xE4)]
    [global::Windows.Foundation.Metadata.Version(100990976)]
    internal interface IZentezaAdControlClass
    {
        // Methods
        bool IsAdPlayable();
        /// <summary>
        /// LoadAd returns void, so its outcome isn't returned; IsAdPlayable and the events are the
        /// members left to observe it.
        /// </summary>
        void LoadAd();
        /// <summary>
        /// Windows Runtime interfaces can't expose a Task, so this is an
        /// IAsyncOperation&lt;string&gt;; C# callers can still await it.
        /// </summary>
        global::Windows.Foundation.IAsyncOperation<string> PlayAdAsync();
        // Events
        event global::System.EventHandler<global::DraleRel.DiagnosticLogEvent> Diagnostic;
        /// <summary>
        /// Each event uses the generic EventHandler&lt;T&gt;, so handlers get the sender and a
        /// typed argument; when each one fires is up to the implementing class.
        /// </summary>
        event global::System.EventHandler<global::DraleRel.AdEndEventArgs> OnAdEnd;
        event global::System.EventHandler<global::DraleRel.AdPlayableEventArgs> OnAdPlayableChanged;
        event global::System.EventHandler<global::DraleRel.AdEventArgs> OnAdStart;
        event global::System.EventHandler<global::DraleRel.ConfigEventArgs> OnInitCompleted;
        event global::System.EventHandler<global::DraleRel.AdViewEventArgs> OnVideoView;
        // Properties
        global::DraleRel.AdConfig AdConfig
        {
            get;
            // [param: In] targets the setter's implicit value parameter and marks it input-only
            // for marshaling; every setter below repeats the pattern.
            [param: global::System.Runtime.InteropServices.In]
            set;
        }
        string ApiEndpoint
        {
            get;
            [param: global::System.Runtime.InteropServices.In]
            set;
        }
        string AppID
        {
            get;
            [param: global::System.Runtime.InteropServices.In]
            set;
        }
        bool CleanStart
        {
            get;
            [param: global::System.Runtime.InteropServices.In]
            set;
        }
        string IncentivizedDialogBody
        {
            get;
            [param: global::System.Runtime.InteropServices.In]
            set;
        }
        string IncentivizedDialogCloseButton
        {
            get;
            [param: global::System.Runtime.InteropServices.In]
            set;
        }
        string IncentivizedDialogContinueButton
        {
            get;
            [param: global::System.Runtime.InteropServices.In]
            set;
        }
        string IncentivizedDialogTitle
        {
            get;
            [param: global::System.Runtime.InteropServices.In]
            set;
        }
        string Placement
        {
            get;
            [param: global::System.Runtime.InteropServices.In]
            set;
        }
        string Placements
        {
            get;
            [param: global::System.Runtime.InteropServices.In]
            set;
        }
        bool SoundEnabled
        {
            get;
            [param: global::System.Runtime.InteropServices.In]
            set;
        }
        string UserId
        {
            get;
            [param: global::System.Runtime.InteropServices.In]
            set;
        }
    }
}
#pragma warning restore 108
#pragma warning restore 114
