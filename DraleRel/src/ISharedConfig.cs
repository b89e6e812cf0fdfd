/*
 * Framework-wide configuration held as one shared instance: the streaming connection kind and its
 * waits, on/off switches for streaming and early reward, the placement list, exception reporting,
 * and one endpoint string for each request kind.
 */
using System;

namespace DraleRel
{
    internal interface ISharedConfig
    {
        //Streaming
        ConfigConnectionType StreamingConnection { get; set; }
        TimeSpan ConfigUpdateDelay { get; set; }
        TimeSpan StreamingReplyWait { get; set; }
        TimeSpan StreamingBufferWait { get; set; }
        bool EnableStreaming { get; set; }

        //Early reward
        bool EnableEarlyReward { get; set; }

    
        Placement[] Placements { get; set; }
        bool ExceptionReporting { get; set; }
        string EndpointNew { get; set; }
        string EndpointAds { get; set; }
        string EndpointWillPlayAd { get; set; }
        string EndpointReportAd { get; set; }
        string EndpointEarlyReward { get; set; }
    }
}
