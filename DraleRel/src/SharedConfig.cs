/*
 * A mutable settings holder implementing ISharedConfig: streaming and early reward start disabled,
 * streaming is limited to Wi-Fi, updates wait an hour, and both streaming waits start at zero;
 * Placement describes one entry of the Placements array.
 */
using System;

namespace DraleRel
{
    /// <summary>
    /// The settings of the last /config; the defaults hold until the first one is applied.
    /// </summary>
    internal class SharedConfig : ISharedConfig
    {
        public ConfigConnectionType StreamingConnection { get; set; } = ConfigConnectionType.WIFI;
        public TimeSpan ConfigUpdateDelay { get; set; } = TimeSpan.FromHours(1);
        public TimeSpan StreamingReplyWait { get; set; } = TimeSpan.Zero;
        public TimeSpan StreamingBufferWait { get; set; } = TimeSpan.Zero;
        public bool EnableStreaming { get; set; } = false;
        public bool EnableEarlyReward { get; set; } = false;
        /// <summary>
        /// No initializer, so this stays null until a config assigns it.
        /// </summary>
        public Placement[] Placements { get; set; }
        public bool ExceptionReporting { get; set; } = false;
        /// <summary>
        /// The endpoints likewise start null.
        /// </summary>
        public string EndpointNew { get; set; }
        public string EndpointAds { get; set; }
        public string EndpointWillPlayAd { get; set; }
        public string EndpointReportAd { get; set; }
        public string EndpointEarlyReward { get; set; }
    }

    /// <summary>
    /// One placement of /config.
    /// </summary>
    internal class Placement
    {
        public string id;
        public string referenceId;
        public bool isAutoCached;
        public bool isIncentivized;
    }
}
