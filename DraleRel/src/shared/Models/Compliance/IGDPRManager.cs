/*
 * Declares GDPR consent handling: an enabled flag with a change event, a read-only
 * ConsentRequired, the consent dialog's texts, ways to set or reset the stored status, export as
 * URL post fields, an async consent check given a player, ad and log, and timeout watching.
 */
#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace DraleRel.shared.Models.Compliance
{
    internal interface IGDPRManager
    {
        bool GDPREnabled
        {
            get;
            set;
        }
        bool ConsentRequired
        {
            get;
        }
        string ConsentTitle
        {
            get;
            set;
        }
        string ConsentMessage
        {
            get;
            set;
        }
        string ConsentAcceptButtonText
        {
            get;
            set;
        }
        string ConsentDenyButtonText
        {
            get;
            set;
        }
        /// <summary>
        /// Only the publisher path takes a message version; the modal-dialog update takes the
        /// status alone.
        /// </summary>
        void UpdateConsentStatusByPublisher(global::DraleRel.shared.Models.Compliance.ZentezaConsentStatusInternal status, string version);
        void UpdateConsentStatusByModalDialog(global::DraleRel.shared.Models.Compliance.ZentezaConsentStatusInternal status);
        void ResetConsentStatusToUnknown();
        /// <summary>
        /// Returns a Dictionary&lt;string, string&gt;, so each field name can appear at most once.
        /// </summary>
        global::System.Collections.Generic.Dictionary<string, string> AsUrlPost();
        global::System.Threading.Tasks.Task<bool> CheckForConsent(
            global::DraleRel.adplay.IAdViewPlay player,
            AdBundle ad,
            IDiagnosticLog log);
        void SetupDialogText(global::DraleRel.shared.Views.Compliance.GdprView view);
        global::DraleRel.shared.Models.Compliance.ZentezaConsentStatusInternal GetInternalConsentStatus();
        void WatchForTimeout();
        void CheckWatchForTimeout();
        string GetConsentMessageVersion();
        // Events
        event global::System.Action<bool> GdprEnabledChanged;
    }
}
#pragma warning restore 108
#pragma warning restore 114
