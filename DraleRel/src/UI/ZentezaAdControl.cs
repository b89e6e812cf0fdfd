/*
 * A XAML user control that wraps a shared ad service and shows its ads in place of its own
 * content. Setting AppID or Placements starts initSdk on a background task. Once both values are
 * non-empty, initSdk creates the service under a static lock, subscribes to its events and makes
 * this control the config's ad container. LoadAd, IsAdPlayable and PlayAd all go through initSdk
 * first, and it waits on initCompleted until the service reports its init result. Service events
 * are filtered by placement and raised again from this control, and an ad's end restores the saved
 * content on the UI thread and releases any PlayAd waiting on adEnded.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using DraleRel.utils;
using Windows.Foundation;
using Windows.UI.Xaml.Automation.Peers;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml;

namespace DraleRel.UI
{
    sealed partial class ZentezaAdControl : UserControl, IZentezaAdControlClass
    {
        /// <summary>
        /// Settings passed with every PlayAdAsync call. The forwarding properties below read and
        /// write it, and initSdk sets its AdContainer to this control.
        /// </summary>
        private AdConfig m_config = new AdConfig();
        private ZentezaAd m_zenteza_ad;

        /// <summary>
        /// Placement of the latest PlayAd request. M_zenteza_ad_OnAdStart accepts only starts whose
        /// placement matches it.
        /// </summary>
        private string targetPlacement = "";
        /// <summary>
        /// Placement the service last reported as started. An empty string means no ad is playing,
        /// which is what isPlaying reads.
        /// </summary>
        private string playingPlacement = "";
        private readonly object playingLock = new object();

        /// <summary>
        /// M_zenteza_ad_OnAdEnd completes this source. PlayAd replaces it before waiting on it.
        /// </summary>
        private TaskCompletionSource<bool> adEnded = new TaskCompletionSource<bool>();
        /// <summary>
        /// Completed once with the service's Initialized flag. Later awaits get that same result,
        /// so a false result stays false for the rest of this control's life.
        /// </summary>
        private TaskCompletionSource<bool> initCompleted = new TaskCompletionSource<bool>();
        /// <summary>
        /// Content captured before the first play, so it can be put back when the ad ends.
        /// </summary>
        private UIElement m_originalContent;

        public ZentezaAdControl() : base()
        {

        }

        /// <summary>
        /// Detaches the handlers only when a service was created. The container reference is
        /// cleared either way.
        /// </summary>
        ~ZentezaAdControl()
        {
            if(m_config != null)
            {
                m_config.AdContainer = null;
            }
            if (m_zenteza_ad != null)
            {
                m_zenteza_ad.OnAdPlayableChanged -= M_zenteza_ad_OnAdPlayableChanged;
                m_zenteza_ad.OnAdStart -= M_zenteza_ad_OnAdStart;
                m_zenteza_ad.OnAdEnd -= M_zenteza_ad_OnAdEnd;
                m_zenteza_ad.OnInitCompleted -= M_zenteza_ad_OnInitCompleted;
                m_zenteza_ad.Diagnostic -= M_zenteza_ad_Diagnostic;
            }
        }

        private bool isPlaying
        {
            get
            {
                return !String.IsNullOrEmpty(playingPlacement);
            }
        }

        public event EventHandler<AdPlayableEventArgs> OnAdPlayableChanged;
        public event EventHandler<AdEventArgs> OnAdStart;
        public event EventHandler<AdEndEventArgs> OnAdEnd;
        public event EventHandler<AdViewEventArgs> OnVideoView;
        public event EventHandler<ConfigEventArgs> OnInitCompleted;
        public event EventHandler<DiagnosticLogEvent> Diagnostic;

        public AdConfig AdConfig
        {
            get
            {
                return m_config;
            }

            set
            {
                m_config = value;
            }
        }

        private string appId;

        /// <summary>
        /// Each set starts initSdk on the thread pool without awaiting it. initSdk returns false at
        /// once until AppID and Placements are both non-empty, so the two can be set in either
        /// order.
        /// </summary>
        public string AppID
        {
            set
            {
                appId = value;
                Task.Run(() =>
                {
                    initSdk();
                }
                );
            }
            get
            {
                return appId;
            }
        }

        private string placements;

        public string Placements
        {
            set
            {
                placements = value;
                Task.Run(() =>
                {
                    initSdk();
                }
                );
            }
            get
            {
                return placements;
            }
        }

        public string UserId
        {
            get
            {
                return m_config.UserId;
            }

            set
            {
                m_config.UserId = value;
            }
        }

        public bool SoundEnabled
        {
            get
            {
                return m_config.SoundEnabled;
            }

            set
            {
                m_config.SoundEnabled = value;
            }
        }

        public string IncentivizedDialogTitle
        {
            get
            {
                return m_config.IncentivizedDialogTitle;
            }

            set
            {
                m_config.IncentivizedDialogTitle = value;
            }
        }

        public string IncentivizedDialogBody
        {
            get
            {
                return m_config.IncentivizedDialogBody;
            }

            set
            {
                m_config.IncentivizedDialogBody = value;
            }
        }

        public string IncentivizedDialogCloseButton
        {
            get
            {
                return m_config.IncentivizedDialogCloseButton;
            }

            set
            {
                m_config.IncentivizedDialogCloseButton = value;
            }
        }

        public string IncentivizedDialogContinueButton
        {
            get
            {
                return m_config.IncentivizedDialogContinueButton;
            }

            set
            {
                m_config.IncentivizedDialogContinueButton = value;
            }
        }

        /// <summary>
        /// Runs in the background and returns before loading starts. The service is asked to load
        /// only when init reports true and the placement is non-empty.
        /// </summary>
        public void LoadAd()
        {
            Task.Run(async () =>
            {
                string placement = Placement;
                bool initialized = await initSdk();
                if (initialized && !string.IsNullOrEmpty(placement))
                {
                    m_zenteza_ad.LoadAd(placement);
                }
            }
            );
        }

        public bool IsAdPlayable()
        {
            if (String.IsNullOrEmpty(Placement))
            {
                return false;
            }
            // Starts init without waiting for it. Playability is then asked of the service
            // directly; until AppID and Placements are both set there is no service.
            initSdk();
            return m_zenteza_ad != null && m_zenteza_ad.IsAdPlayable(Placement);
        }

        /// <summary>
        /// The lock is static, so service creation serializes across every instance of this
        /// control. The null check inside the lock keeps each control to a single creation and a
        /// single set of handler subscriptions.
        /// </summary>
        private static object zentezaInstanceLock = new object();

        private async Task<bool> initSdk()
        {
            // For example, AppID "a" with Placements "" returns false and creates no service.
            if (String.IsNullOrEmpty(AppID) || String.IsNullOrEmpty(Placements)) return false;

            //minimize the time spent creating the instance, since locking here could slow down UI
            lock (zentezaInstanceLock)
            {
                if (m_zenteza_ad == null)
                {
                    var startOptions = new DraleRelConfig()
                    {
                        CleanStart = CleanStart
                    };
                    try
                    {
                        // The trimmed value is checked as well, so a string of spaces is skipped.
                        // If the Uri constructor throws on a malformed string, the endpoint falls
                        // back to null.
                        if (!String.IsNullOrWhiteSpace(ApiEndpoint) && !String.IsNullOrWhiteSpace(ApiEndpoint.Trim()))
                            startOptions.ApiEndpoint = new Uri(ApiEndpoint.Trim());
                    }
                    catch (Exception)
                    {
                        startOptions.ApiEndpoint = null;
                    }
                    m_zenteza_ad = AdFactory.GetInstance(AppID, startOptions);

                    m_zenteza_ad.OnAdPlayableChanged += M_zenteza_ad_OnAdPlayableChanged;
                    m_zenteza_ad.OnAdStart += M_zenteza_ad_OnAdStart;
                    m_zenteza_ad.OnAdEnd += M_zenteza_ad_OnAdEnd;
                    m_zenteza_ad.OnInitCompleted += M_zenteza_ad_OnInitCompleted;
                    m_zenteza_ad.Diagnostic += M_zenteza_ad_Diagnostic;

                    m_config.AdContainer = this;
                }
            }

            // An already initialized service returns true at once. Otherwise the call waits for
            // the service to raise OnInitCompleted.
            if (m_zenteza_ad.IsInitialized() == true)
            {
                return true;
            }

            return await initCompleted.Task;
        }

        /// <summary>
        /// Exposes PlayAd as a WinRT async operation. The result is null when init fails or when
        /// the requested placement is already playing. Otherwise it is the service's own result.
        /// </summary>
        public IAsyncOperation<string> PlayAdAsync()
        {
            return PlayAd().AsAsyncOperation();
        }

        private async Task<string> PlayAd()
        {
            bool initialized = await initSdk();
            if (!initialized)
            {
                return null;
            }

            // Set before the isPlaying check, so from this point only starts for this placement
            // are accepted.
            targetPlacement = Placement;

            // While a different placement is playing, the original content is restored and the
            // call waits for that ad to end before starting the new one.
            if (isPlaying)
            {
                if (m_zenteza_ad.IsPlaying(targetPlacement))
                {
                    return null;
                }
                // A UIElement can have only one parent. Removing it from a Panel parent first lets
                // it be assigned back to Content.
                if (m_originalContent != null)
                {
                    var parent = VisualTreeHelper.GetParent(m_originalContent);
                    if (parent is Panel)
                    {
                        ((Panel)parent).Children.Remove(m_originalContent);
                    }
                }

                // A fresh source is needed because an earlier ad's end may already have completed
                // the old one; M_zenteza_ad_OnAdEnd completes this one.
                adEnded = new TaskCompletionSource<bool>();
                Content = m_originalContent;
                await adEnded.Task;
            }
            else
            {
                // The first play saves the current content so that ad end can restore it.
                m_originalContent = Content;
            }

            return await m_zenteza_ad.PlayAdAsync(m_config, targetPlacement);
        }

        private void M_zenteza_ad_OnAdPlayableChanged(object sender, AdPlayableEventArgs e)
        {
            try
            {
                // Events for any placement other than Placement are dropped. Exceptions from the
                // comparison or from subscribers are swallowed here.
                if (e.Placement.Equals(Placement))
                {
                    OnAdPlayableChanged?.Invoke(sender, e);
                }
            }
            catch (Exception) { }
        }

        private void M_zenteza_ad_OnAdStart(object sender, AdEventArgs e)
        {
            try
            {
                // A start counts only for the most recently requested placement, and only then
                // does it mark playingPlacement.
                if (e.Placement.Equals(targetPlacement))
                {
                    lock (playingLock)
                    {
                        playingPlacement = e.Placement;
                    }
                    OnAdStart?.Invoke(sender, e);
                }
            }
            catch (Exception) { }
        }

        private void M_zenteza_ad_OnAdEnd(object sender, AdEndEventArgs e)
        {
            // An end for a placement that is not the one marked playing is ignored.
            if (e.Placement.Equals(playingPlacement))
            {
                lock (playingLock)
                {
                    playingPlacement = "";
                    // targetPlacement is cleared only when it still matches the ended placement,
                    // so a newer request already set by PlayAd is kept.
                    if (e.Placement.Equals(targetPlacement))
                    {
                        targetPlacement = "";
                    }
                }
                // The content swap is sent to the UI thread. Subscribers are raised only after the
                // original content is back.
                Task.Run(async () =>
                {
                    try
                    {
                        await utils.MiscUtils.ExecuteActionInUIThreadAsync(() =>
                        {
                            if (Content != m_originalContent)
                            {
                                Content = m_originalContent;
                            }
                        });
                        OnAdEnd?.Invoke(sender, e);
                    }
                    catch (Exception) { }
                    finally
                    {
                        // Running this in finally releases a waiting PlayAd even when the restore
                        // or a subscriber throws. The IsCompleted check keeps SetResult from
                        // throwing on a second completion.
                        if (!adEnded.Task.IsCompleted)
                        {
                            adEnded.SetResult(true);
                        }
                    }
                }
                );
            }
        }

        private void M_zenteza_ad_OnInitCompleted(object sender, ConfigEventArgs e)
        {
            try
            {
                // Only the first init result is kept, but subscribers are notified on every
                // completion event.
                if (!initCompleted.Task.IsCompleted)
                {
                    initCompleted.SetResult(e.Initialized);
                }
                OnInitCompleted?.Invoke(sender, e);
            }
            catch (Exception) { }
        }

        private void M_zenteza_ad_Diagnostic(object sender, DiagnosticLogEvent e)
        {
            try
            {
                // Passes service diagnostics on to this control's subscribers and swallows any
                // exception they throw.
                Diagnostic?.Invoke(sender, e);
            }
            catch (Exception) { }
        }
    }
}
