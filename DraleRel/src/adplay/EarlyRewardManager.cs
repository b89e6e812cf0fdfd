/*
 * Watches the playback progress of an incentivized ad and posts one early-reward notification to
 * the configured endpoint once the viewer passes a threshold. Legacy players report a progress
 * value that is compared directly against 75. MRAID creatives report a video length and a viewed
 * position, which are turned into a percentage and checked against 80; an MRAID completion sends
 * at once. Every entry point runs under one lock shared by all instances and checks the same gate,
 * which closes for good once a notification has been sent. SetSession must supply the session
 * before any send, because the request group and the payload both read it.
 */
using System;
using System.IO;
using System.Runtime;
using System.Runtime.InteropServices;
using DraleRel.adplay;
using DraleRel.utils;

namespace DraleRel.adplay
{
    class EarlyRewardManager : IDisposable
    {
        /// <summary>
        /// The lock is static, so calls on different manager instances also wait on this one lock.
        /// </summary>
        private static object s_syncObject = new object();
        private AdSession m_session;
        private AdContext m_adContext;

        private bool m_earlyRewardEnabledInConfig;
        private bool m_placementIsIncentivized; 
        private Boolean m_alreadySentEarlyRewardMessage;
        private double m_videoProgress;
        private double m_mraidVideoLength;                          //messages from mraid are not percentages, so we need a total video length to calculate the percentage...
        private double m_legacyAdViewCompletePercentage;
        private double m_mraidAdViewCompletePercentage;
        private IDiagnosticLog m_log;
        private string m_nameSpace;

        #region public_methods

        public EarlyRewardManager(AdContext adContext)
        {
            // Until a positive "videolength" message arrives, MRAID viewed positions are divided
            // by this 30000 default.
            m_mraidVideoLength = 30000.0;
            m_legacyAdViewCompletePercentage = 75.0;
            m_mraidAdViewCompletePercentage = 80.0;

            lock (s_syncObject)
            {
                m_adContext = adContext;
                m_nameSpace = adContext.Namespace;
                // The config flag and the incentivized flag are read only here, so later config
                // changes do not reopen or close the gate for this instance.
                m_earlyRewardEnabledInConfig = InstanceManager.Environment[m_nameSpace].Config.EnableEarlyReward;
                m_placementIsIncentivized = m_adContext.AdConfig.Incentivized;
                m_log = InstanceManager.Environment[adContext.Namespace].GetLogger<EarlyRewardManager>();
            }
        }

        internal void updateLegacyVideoProgress(double progress)
        {
            try
            {
                lock (s_syncObject)
                {
                    if (!IsMonitoringVideoProgress)
                    {
                        return;
                    }

                    m_videoProgress = progress;

                    // Progress is compared as it arrives, so a caller passing 75.0 triggers the
                    // send and 74.9 does not.
                    if (m_videoProgress >= m_legacyAdViewCompletePercentage)
                    {
                        SendEarlyRewardNotificationToServer();
                    }
                }
            }
            catch (Exception ex)
            {
                m_log.Error(string.Format("updateLegacyVideoProgress {0}", ex.ToString()));
            }
        }

        internal void updateMraidVideoProgress(string actionString, string valueString)
        {
            try
            {
                lock (s_syncObject)
                {
                    if (!IsMonitoringVideoProgress)
                    {
                        return;
                    }

                    double progress = 0.0;
                    switch (actionString)
                    {
                        case "videolength":
                            double videoLength;
                            // A non-numeric, zero or negative length is ignored and the previous
                            // length is kept, which also keeps the division below from ever using
                            // zero.
                            if (double.TryParse(valueString, out videoLength) && videoLength > 0.0)
                            {
                                m_mraidVideoLength = videoLength;
                            }
                            break;
                        case "videoviewed":
                            if (double.TryParse(valueString, out progress))
                            {
                                // Example with the default length: a viewed value of 24000 gives
                                // 100 * 24000 / 30000 = 80, which meets the threshold and sends,
                                // while 12000 gives 40 and only updates progress. Any other action
                                // string falls through the switch and does nothing.
                                m_videoProgress = 100.0 * (progress / m_mraidVideoLength);
                                if (m_videoProgress >= m_mraidAdViewCompletePercentage)
                                {
                                    SendEarlyRewardNotificationToServer();
                                }
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                m_log.Error(string.Format("updateMraidVideoProgress {0}", ex.ToString()));
            }
        }

        internal void MraidAdCompleted()
        {
            try
            {
                lock (s_syncObject)
                {
                    if (!IsMonitoringVideoProgress)
                    {
                        return;
                    }

                    // A completion sends however far progress got, as long as the gate is still
                    // open.
                    SendEarlyRewardNotificationToServer();
                }
            }
            catch (Exception ex)
            {
                m_log.Error(string.Format("MraidAdCompleted {0}", ex.ToString()));
            }
        }

        /// <summary>
        /// Must run before any send path fires, because SendEarlyRewardNotificationToServer reads
        /// m_session.Placement and builds its payload from the session.
        /// </summary>
        internal void SetSession(AdSession session)
        {
            lock(s_syncObject)
            {
                m_session = session;
            }
        }

        #endregion

        #region private_methods

        private bool IsMonitoringVideoProgress
        {
            // The gate is open only when config enables early reward, the placement is
            // incentivized and nothing has been sent yet.
            get { return ((m_earlyRewardEnabledInConfig == true) && (m_placementIsIncentivized == true) && (m_alreadySentEarlyRewardMessage == false)); }
        }

        private async void SendEarlyRewardNotificationToServer()
        {
            NetworkRequest request = InstanceManager.Environment[m_nameSpace].NetworkRequest;
            request.Url = InstanceManager.Environment[m_nameSpace].Config.EndpointEarlyReward;
            request.Method = NetworkRequestMethod.POSTJSON;
            // The retry count is zero and the sent flag below is never cleared, so this instance
            // never posts a second time, even if the first attempt fails.
            request.RetryCount = 0;
            request.RetryPeriod = InstanceManager.Environment[m_nameSpace].DelayForSoftError;
            request.Group = m_nameSpace + "_" + m_session.Placement + "_sdk_report_ad";
            request.Data = MiscUtils.CreateAdEarlyRewardData(m_log, m_session, m_nameSpace);
            // The flag is set before the await, so it is already true when control returns to the
            // caller that holds the lock, because an async method runs synchronously up to its
            // first await.
            m_alreadySentEarlyRewardMessage = true;
            await InstanceManager.Environment[m_nameSpace].NetworkManager.AddRequestAsync(request);
        }

        #endregion

        #region IDisposable_members
        #region IDisposable Members

        /// <summary>
        /// Clears the session and context references; the cached config flags and the shared lock
        /// are left as they are.
        /// </summary>
        public void Dispose()
        {
            m_session = null;
            m_adContext = null;
        }

        #endregion
        #endregion
    }
}
