/*
 * Declares stored settings in three groups: GDPR consent (status, source, message version,
 * timestamp, a timeout-watch flag and the last message version from the server), user segmentation
 * (flags and a count of ads clicked), and strings for the default user agent and Windows version.
 * Each of the first two groups has its own Remove method; the last two strings have none.
 */
#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace DraleRel.shared.CrossCuttingConcerns
{
    internal interface IPersistentSettings
    {
        global::DraleRel.shared.Models.Compliance.ZentezaConsentStatusInternal GdprConsentStatus
        {
            get;
            set;
        }
        global::DraleRel.shared.Models.Compliance.GdprConsentSource GdprConsentSource
        {
            get;
            set;
        }
        string GdprConsentMessageVersion
        {
            get;
            set;
        }
        /// <summary>
        /// A long with no unit stated here, so its unit and epoch are set by whichever code writes
        /// it.
        /// </summary>
        long GdprConsentTimestamp
        {
            get;
            set;
        }
        void RemoveAllGDPRSettings();
        bool WatchForGDPRTimeout
        {
            get;
            set;
        }
        string GdprLastConsentMessageVersionFromServer
        {
            get;
            set;
        }
        bool UserSegEnabled
        {
            get;
            set;
        }
        bool IsPayingUser
        {
            get;
            set;
        }
        int NumberOfAdsClicked
        {
            get;
            set;
        }
        bool IsViralUser
        {
            get;
            set;
        }
        void RemoveAllUserSegmentationSettings();
        string DefaultUserAgent
        {
            get;
            set;
        }
        string WindowsVersion
        {
            get;
            set;
        }
    }
}
#pragma warning restore 108
#pragma warning restore 114
