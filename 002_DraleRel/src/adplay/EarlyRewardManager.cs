using System;

using DraleRel.models;

namespace DraleRel.adplay
{
    /// <summary>
    /// Sends at most one early reward report per instance, and only when the config enables it and
    /// the placement is incentivized.
    /// </summary>
    class EarlyRewardManager : IDisposable
    {
        private AdSession m_session = null;
        private AdContext m_adContext = null;

        private bool m_earlyRewardEnabledInCofig = false;
        private bool m_placementIsIncentivized = false;

        private bool m_alreadySentEarlyRewardMessage = false;

        private double m_videoProgress = 0.0;
        /// <summary>
        /// Length in milliseconds used until the ad reports videolength, so progress for a 24000 ms
        /// view is 80 percent against this default.
        /// </summary>
        private double m_mraidVideoLength = 30 * 1000;
        private readonly double m_legacyAdViewCompletePercentage = 75.0;
        private readonly double m_mraidAdViewCompletePercentage = 80.0;

        IDiagnosticLog m_log;
        string m_nameSpace;
        /// <summary>
        /// The lock is static, so all instances share it across ads.
        /// </summary>
        static object s_syncObject = new object();

        public EarlyRewardManager( AdContext adContext )
        {
            lock ( s_syncObject )
            {
                m_adContext = adContext;
                m_nameSpace = adContext.Namespace;

                m_earlyRewardEnabledInCofig = InstanceManager.Environemnt[m_nameSpace].Config.EnableEarlyReward;
                m_placementIsIncentivized = m_adContext.AdConfig.Incentivized;
                m_log = InstanceManager.Environemnt[adContext.Namespace].GetLogger<EarlyRewardManager>();
            }
        }

        internal void updateLegacyVideoProgress( double progress )
        {
            try
            {
                lock ( s_syncObject )
                {
                    if ( !IsMonitoringVideoProgress )
                    {
                        return;
                    }

                    m_videoProgress = progress;

                    // Legacy progress is taken as a percentage already, so a value of 75 triggers
                    // the report.
                    if ( m_videoProgress >= m_legacyAdViewCompletePercentage )
                    {
                        SendEarlyRewardNotificationToServer();
                    }
                }
            }
            catch ( Exception e )
            {
                m_log.Error( string.Format( "updateLegacyVideoProgress {0}", e.ToString() ) );
            }
        }

        internal void updateMraidVideoProgress( string actionString, string valueString )
        {
            double videoViewedMs = 0f;
            
            try
            {
                lock ( s_syncObject )
                {
                    if ( !IsMonitoringVideoProgress )
                    {
                        return;
                    }

                    switch ( actionString )
                    {
                        case "videolength":
                            // A failed parse sets the length to 0, and any later videoviewed value
                            // then gives infinity or NaN progress. Infinity passes the threshold;
                            // NaN never does.
                            Double.TryParse( valueString, out m_mraidVideoLength );
                            break;

                        case "videoviewed":
                            if ( Double.TryParse( valueString, out videoViewedMs ) )
                            {
                                // Progress in percent: 12000 ms viewed of 15000 ms gives 80, which
                                // meets the threshold.
                                m_videoProgress = 100 * ( videoViewedMs / m_mraidVideoLength );

                                if ( m_videoProgress >= m_mraidAdViewCompletePercentage )
                                {
                                    SendEarlyRewardNotificationToServer();
                                }
                            }
                            break;
                    }
                }
            }
            catch ( Exception e )
            {
                m_log.Error( string.Format( "updateMraidVideoProgress {0}", e.ToString() ) );
            }
        }

        internal void MraidAdCompleted()
        {
            try
            {
                lock ( s_syncObject )
                {
                    if ( !IsMonitoringVideoProgress )
                    {
                        return;
                    }

                    // Completion reports unconditionally while monitoring, covering ads that never
                    // pass the progress threshold.
                    SendEarlyRewardNotificationToServer();
                }
            }
            catch ( Exception e )
            {
                m_log.Error( string.Format( "MraidAdCompleted {0}", e.ToString() ) );
            }
        }

        internal void SetSession( AdSession session )
        {
            lock ( s_syncObject )
            {
                m_session = session;
            }
        }

        /// <summary>
        /// Turns false once the report has been sent, so every update after that returns at once.
        /// </summary>
        private bool IsMonitoringVideoProgress
        {
            get
            {
                return m_earlyRewardEnabledInCofig &&
                    m_placementIsIncentivized &&
                    !m_alreadySentEarlyRewardMessage;
            }
        }

        /// <summary>
        /// Called inside the lock, but the request is awaited after the lock is released, since
        /// async void returns at the first await. Needs SetSession first, because the group name
        /// and payload read the session.
        /// </summary>
        private async void SendEarlyRewardNotificationToServer()
        {
            NetworkRequest request = InstanceManager.Environemnt[m_nameSpace].NetworkRequest;

            request.Url = InstanceManager.Environemnt[m_nameSpace].Config.EndpointEarlyReward;
            request.Method = NetworkRequestMethod.POSTJSON;
            request.RetryCount = 0;
            request.RetryPeriod = InstanceManager.Environemnt[m_nameSpace].DelayForSoftError;
            request.Group = String.Format( "{0}_{1}_sdk_report_ad", m_nameSpace, m_session.Placement );
            request.Data = utils.MiscUtils.CreateAdEarlyRewardData( m_log, m_session, m_nameSpace );
            
            // Set before the request is queued, so the report counts as sent even if the request
            // fails; RetryCount 0 means no resend.
            m_alreadySentEarlyRewardMessage = true;

            await InstanceManager.Environemnt[m_nameSpace].NetworkManager.AddRequestAsync( request );
        }

        public void Dispose()
        {
            m_session = null;
            m_adContext = null;
        }
    }
}
