/*
 * Keeps the GDPR consent state for one namespace in that namespace's persistent settings and turns
 * it into form fields for server requests. CheckForConsent decides whether an ad needs the native
 * consent dialog, opens a GdprView on the UI thread and sets a timeout flag. The view reports the
 * user's choice back through UpdateConsentStatusByModalDialog, which clears the flag, while
 * CheckWatchForTimeout turns a flag still set with no answer into a denied-by-timeout status.
 * Consent supplied by the publisher goes through UpdateConsentStatusByPublisher instead, and
 * AsUrlPost reads whatever status, source, version and timestamp were last stored.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DraleRel.adplay;
using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.shared.Views.Compliance;
using DraleRel.utils;
using Windows.UI.Xaml;

namespace DraleRel.shared.Models.Compliance
{
    /// <summary>
    /// Apart from the enabled flag and the dialog texts, all state is read afresh from
    /// InstanceManager.Environment[m_nameSpace].PersistentSettings on each access, so two managers
    /// with the same namespace see the same consent.
    /// </summary>
    internal class GdprManager : LoggableBase<GdprManager>, IGDPRManager
    {
        public const int hiddenZentezaTimeoutStatus = 30;
        public const int hiddenZentezaUnknownStatus = 40;

        // for the server
        private const string k_serverOptedIn = "opted_in";
        private const string k_serverOptedOut = "opted_out";
        private const string k_serverOptedOutByTimeout = "opted_out_by_timeout";
        private const string k_serverUnknown = "unknown";

        private const string k_serverPublisherSource = "publisher";
        private const string k_serverModalDialogSource = "zenteza_modal";

        /// <summary>
        /// Held in memory only, unlike the consent status; it starts false, so ConsentRequired
        /// stays false until GDPREnabled is set.
        /// </summary>
        private bool m_gdprEnabled;

        /// <summary>
        /// Raised with the new value on every set of GDPREnabled, even when the value does not
        /// change.
        /// </summary>
        public event Action<bool> GdprEnabledChanged;

        public GdprManager(string nameSpace) : base(nameSpace)
        { }

        public bool GDPREnabled
        {
            get
            {
                return m_gdprEnabled;
            }
            set
            {
                // The field is stored before the event fires, so handlers that read GDPREnabled
                // see the new value; a throwing handler is logged, does not undo the store, and
                // handlers after it in the invocation list are not called.
                m_gdprEnabled = value;
                try
                {
                    GdprEnabledChanged?.Invoke(m_gdprEnabled);
                }
                catch (Exception e)
                {
                    m_log.Error("GDPREnabled event", e);
                }
            }
        }

        /// <summary>
        /// Empty or whitespace texts leave the view's built-in defaults in place when
        /// SetupDialogText runs.
        /// </summary>
        public string ConsentTitle { get; set; }

        public string ConsentMessage { get; set; }

        public string ConsentAcceptButtonText { get; set; }

        public string ConsentDenyButtonText { get; set; }

        /// <summary>
        /// True only while the stored status is exactly ZentezaConsentUnknown; any stored answer,
        /// including VungledDeniedByTimeout, counts as having consent information.
        /// </summary>
        public bool StillNeedUserConsent
        {
            get
            {
                return (InstanceManager.Environment[m_nameSpace].PersistentSettings.GdprConsentStatus 
                    == ZentezaConsentStatusInternal.ZentezaConsentUnknown);
            }
        }

        /// <summary>
        /// Both conditions must hold: enabled with a stored Denied gives false, and disabled with
        /// Unknown also gives false.
        /// </summary>
        public bool ConsentRequired
        {
            get
            {
                return (this.GDPREnabled && this.StillNeedUserConsent);
            }
        }

        /// <summary>
        /// Unlike the modal path, this leaves WatchForGDPRTimeout untouched and stores the caller's
        /// version.
        /// </summary>
        public void UpdateConsentStatusByPublisher(ZentezaConsentStatusInternal status, string version)
        {
            UpdateConsentStatus(status, GdprConsentSource.Publisher, version);
        }

        public void UpdateConsentStatusByModalDialog(ZentezaConsentStatusInternal status)
        {
            // Cleared before the answer is stored so that a later CheckWatchForTimeout cannot
            // overwrite this answer with a timeout.
            this.StopWatchingForTimeout();

            // A modal answer is tagged with the last consent-message version received from the
            // server, not with a version from the caller.
            string version = InstanceManager.Environment[m_nameSpace].PersistentSettings.GdprLastConsentMessageVersionFromServer;
            UpdateConsentStatus(status, GdprConsentSource.ZentezaModal, version);
        }

        /// <summary>
        /// Status and source are always written; the timestamp and version are set only for a known
        /// status and wiped for Unknown.
        /// </summary>
        internal void UpdateConsentStatus(ZentezaConsentStatusInternal status, GdprConsentSource source, string version)
        {
            IPersistentSettings settings = InstanceManager.Environment[m_nameSpace].PersistentSettings;
            settings.GdprConsentStatus = status;
            settings.GdprConsentSource = source;

            // Unknown clears the timestamp and version, so AsUrlPost then sends 0 and the empty
            // value instead of details of an earlier answer.
            if (status == ZentezaConsentStatusInternal.ZentezaConsentUnknown)
            {
                settings.GdprConsentTimestamp = 0;
                settings.GdprConsentMessageVersion = null;
                return;
            }

            // Whole seconds since the Unix epoch in UTC, truncated by the cast; for example
            // 1500000000.9 elapsed seconds are stored as 1500000000.
            settings.GdprConsentTimestamp = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            settings.GdprConsentMessageVersion = version;
        }

        /// <summary>
        /// Leaves the same stored state as UpdateConsentStatus with Unknown and Publisher, without
        /// needing a version argument.
        /// </summary>
        public void ResetConsentStatusToUnknown()
        {
            IPersistentSettings settings = InstanceManager.Environment[m_nameSpace].PersistentSettings;
            settings.GdprConsentStatus = ZentezaConsentStatusInternal.ZentezaConsentUnknown;
            settings.GdprConsentTimestamp = 0;
            settings.GdprConsentSource = GdprConsentSource.Publisher;
            settings.GdprConsentMessageVersion = null;
        }

        public ZentezaConsentStatusInternal GetInternalConsentStatus()
        {
            return InstanceManager.Environment[m_nameSpace].PersistentSettings.GdprConsentStatus;
        }

        public string GetConsentMessageVersion()
        {
            return InstanceManager.Environment[m_nameSpace].PersistentSettings.GdprConsentMessageVersion;
        }

        /// <summary>
        /// Every key is always present: the timestamp is sent as a decimal string, which is 0 while
        /// the status is unknown.
        /// </summary>
        public Dictionary<string, string> AsUrlPost()
        {
            Dictionary<string, string> gdprValues = new Dictionary<string, string>();
            gdprValues.Add("user[gdpr][consent_status]", this.GdprConsentStatusInServerFormat());
            gdprValues.Add("user[gdpr][consent_source]", this.GdprConsentSourceInServerFormat());
            gdprValues.Add("user[gdpr][s(consent_message_version)]", this.GdprConsentMessageVersionInServerFormat());
            gdprValues.Add("user[gdpr][consent_timestamp]", 
                InstanceManager.Environment[m_nameSpace].PersistentSettings.GdprConsentTimestamp.ToString());

            return gdprValues;
        }

        private string GdprConsentMessageVersionInServerFormat()
        {
            // If there's no value set, return the "empty" string over the
            // outgoing wire
            if (ZentezaConsentStatusInternal.ZentezaConsentUnknown == 
                InstanceManager.Environment[m_nameSpace].PersistentSettings.GdprConsentStatus)
            {
                return Constants.k_emptyJsonValue;
            }

            // A known status can still lack a version, for example when the publisher passed null,
            // and that falls through to the same empty value.
            string version = InstanceManager.Environment[m_nameSpace].PersistentSettings.GdprConsentMessageVersion;

            if (string.IsNullOrWhiteSpace(version))
            {
                return Constants.k_emptyJsonValue;
            }

            return version;
        }

        private string GdprConsentSourceInServerFormat()
        {
            switch (InstanceManager.Environment[m_nameSpace].PersistentSettings.GdprConsentSource)
            {
                case GdprConsentSource.Publisher:
                    return k_serverPublisherSource;

                case GdprConsentSource.ZentezaModal:
                    return k_serverModalDialogSource;

                default:
                    m_log.Error("Bad GDPR Consent Status -- sending server 'unknown'");
                    return k_serverPublisherSource;
            }
        }

        /// <summary>
        /// Maps each of the four internal statuses to one wire string; any other value is logged
        /// and sent as unknown.
        /// </summary>
        private string GdprConsentStatusInServerFormat()
        {
            switch (InstanceManager.Environment[m_nameSpace].PersistentSettings.GdprConsentStatus)
            {
                case ZentezaConsentStatusInternal.ZentezaConsentAccepted:
                    return k_serverOptedIn;

                case ZentezaConsentStatusInternal.ZentezaConsentDenied:
                    return k_serverOptedOut;

                case ZentezaConsentStatusInternal.VungledDeniedByTimeout:
                    return k_serverOptedOutByTimeout;

                case ZentezaConsentStatusInternal.ZentezaConsentUnknown:
                    return k_serverUnknown;

                default:
                    m_log.Error("Bad GDPR Consent Status -- sending server 'unknown'");
                    return k_serverUnknown;
            }
        }

        /// <summary>
        /// Returns false when no dialog is needed or allowed: consent not required, no ad yet, or
        /// an ad type other than the two zenteza types. Returns true once the dialog path has been
        /// taken, even if showing it failed and was only logged, so true does not mean consent was
        /// given.
        /// </summary>
        public async Task<bool> CheckForConsent(IAdViewPlay player, AdBundle ad, IDiagnosticLog log)
        {
            try
            {
                if (!this.ConsentRequired)
                {
                    return false;
                }

                if (ad == null)
                {
                    // we might check for consent before we've got ads
                    return false;
                }

                // Ordinal, case-sensitive comparison; a null AdType matches neither type and takes
                // this branch.
                if (!"zenteza_local".Equals(ad.AdType) && !"zenteza_streaming".Equals(ad.AdType))
                {
                    log.Info(string.Format("Don't show native GDPR; Ad is {0}", ad.AdType));
                    return false;
                }

                // Task.Run leaves the caller's context and the work is then passed to the UI
                // thread, where XAML elements have to be created; exceptions inside are caught and
                // logged there and do not reach the outer catch.
                await Task.Run(async () =>
                {
                    await MiscUtils.ExecuteTaskInUIThreadAsync(async () =>
                    {
                        try
                        {
                            FrameworkElement parent = MiscUtils.FindDialogParent(player);
                            GdprView consentView = new GdprView(player.AdContext.Namespace, parent);
                            SetupDialogText(consentView);

                            // Set after the view is built and before it is shown, so if the dialog
                            // is never answered the flag is still set and CheckWatchForTimeout
                            // records a timeout.
                            this.WatchForTimeout();

                            await consentView.ShowConsentDialog();
                        }
                        catch (Exception e)
                        {
                            log.Error("Meet Error when open URI : {0}", e.ToString());
                        }
                    }, log);
                });

            }
            catch (Exception e)
            {
                log.Error("Couldn't check GDPR", e);
            }

            return true;
        }

        /// <summary>
        /// Does nothing unless GDPR is enabled and no answer is stored; it only sets a persisted
        /// flag and starts no timer.
        /// </summary>
        public void WatchForTimeout()
        {
            if (!this.ConsentRequired)
            {
                return;
            }

            IPersistentSettings settings = InstanceManager.Environment[m_nameSpace].PersistentSettings;
            if (settings.GdprConsentStatus != ZentezaConsentStatusInternal.ZentezaConsentUnknown)
            {
                m_log.Warn("Not watching for GDPR Consent Timeout, because we've already set a value.");
                return;
            }

            settings.WatchForGDPRTimeout = true;
        }

        private void StopWatchingForTimeout()
        {
            InstanceManager.Environment[m_nameSpace].PersistentSettings.WatchForGDPRTimeout = false;
        }

        /// <summary>
        /// When the app comes to the foreground, check to see if we're in the middle of
        /// watching GDPR.  If so, we should just stop and write an "ignored" flag.
        /// </summary>
        public void CheckWatchForTimeout()
        {
            try
            {
                IPersistentSettings settings = InstanceManager.Environment[m_nameSpace].PersistentSettings;
                // A timeout is recorded only when a flag set by WatchForTimeout is still present
                // and no answer has been stored since.
                if (settings.WatchForGDPRTimeout)
                {
                    // Cleared first so a set flag is acted on only once;
                    // UpdateConsentStatusByModalDialog clears it again.
                    StopWatchingForTimeout();
                    if (ZentezaConsentStatusInternal.ZentezaConsentUnknown ==
                        settings.GdprConsentStatus)
                    {
                        // Stored as a modal-dialog answer with the server's latest message
                        // version, so AsUrlPost then sends opted_out_by_timeout with source
                        // zenteza_modal.
                        UpdateConsentStatusByModalDialog(ZentezaConsentStatusInternal.VungledDeniedByTimeout);
                        m_log.Info("User didn't click on GDPR dialog button -- setting Consent to Timeout");
                    }
                }

            }
            catch (Exception e)
            {
                m_log.Error("Check for Watch Timeout", e);
            }
        }

        /// <summary>
        /// Each of the four texts is applied on its own, so a publisher can replace the title alone
        /// and keep the other defaults.
        /// </summary>
        public void SetupDialogText(GdprView view)
        {
            // only has side effects if text has been set (i.e. if there's data
            // in the publisher-supplied json)
            if (!string.IsNullOrWhiteSpace(this.ConsentTitle))
            {
                view.Title = this.ConsentTitle;
            }

            if (!string.IsNullOrWhiteSpace(this.ConsentMessage))
            {
                view.DescriptiveText = this.ConsentMessage;
            }

            if (!string.IsNullOrWhiteSpace(this.ConsentAcceptButtonText))
            {
                view.PrimaryButtonText = this.ConsentAcceptButtonText;
            }

            if (!string.IsNullOrWhiteSpace(this.ConsentDenyButtonText))
            {
                view.SecondaryButtonText = this.ConsentDenyButtonText;
            }
            // if there's no text, we use the default text
        }
    }
}
