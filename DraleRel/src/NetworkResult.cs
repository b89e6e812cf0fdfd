using System.Runtime.Serialization;

namespace DraleRel
{
    /// <summary>
    /// The outcome of a NetworkRequest, given to NetworkManager.RequestComplete listeners; Id, Cid,
    /// Cid2 and Group are the request's.
    /// </summary>
    [DataContract]
    internal class NetworkResult
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Cid { get; set; }

        [DataMember]
        public string Cid2 { get; set; }

        [DataMember]
        public string Group { get; set; }

        [DataMember]
        public NetworkResultStatus Result { get; set; }

        /// <summary>
        /// The HTTP status code, 0 when no response came.
        /// </summary>
        [DataMember]
        public int Status { get; set; }

        /// <summary>
        /// The response body, the ms-appdata URI of the downloaded file (IsFile), or the error.
        /// </summary>
        [DataMember]
        public string Data { get; set; }

        [DataMember]
        public bool IsFile { get; set; }

        /// <summary>
        /// Seconds from the server's Retry-After, 0 when none.
        /// </summary>
        [DataMember]
        public ulong RetryAfter { get; set; }
    }
}
