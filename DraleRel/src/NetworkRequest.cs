using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Windows.Data.Json;
using DraleRel.utils;

namespace DraleRel
{
    /// <summary>
    /// A request in the NetworkManager's queue; the row stays in its table until cleaned after DONE.
    /// Indexes: "StateWhen" (State, When), "BestBefore", "cid1" (Group).
    /// </summary>
    [DataContract]
    internal class NetworkRequest : DBEntity
    {
        [DataMember]
        public string Id { get; set; } = Guid.NewGuid().ToString();

        [DataMember]
        public NetworkRequestState State { get; set; } = NetworkRequestState.NEW;

        /// <summary>
        /// When the request is due; once DONE, when it is cleaned.
        /// </summary>
        [DataMember]
        public DateTime When { get; set; } = DateTime.Now;

        /// <summary>
        /// Past this the request is given up and reported as an ERROR.
        /// </summary>
        [DataMember]
        public DateTime BestBefore { get; set; } = DateTime.MaxValue;

        [DataMember]
        public string Url { get; set; }

        [DataMember]
        public NetworkRequestMethod Method { get; set; } = NetworkRequestMethod.GET;

        [DataMember]
        public Dictionary<string, string> Data { get; set; } = new Dictionary<string, string>();

        [DataMember]
        public Dictionary<string, string> Query { get; set; } = new Dictionary<string, string>();

        [DataMember]
        public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();

        [DataMember]
        public bool UseGzip { get; set; }

        [DataMember]
        public NetworkResultContentType ExpectedContentType { get; set; } = NetworkResultContentType.ANY;

        /// <summary>
        /// Download into a file (under the namespace folder, in LocalCacheFileFolderName when it is
        /// not empty) instead of into the result's Data.
        /// </summary>
        [DataMember]
        public bool AsFile { get; set; }

        [DataMember]
        public bool KeepFile { get; set; }

        [DataMember]
        public string LocalCacheFileFolderName { get; set; } = "";

        [DataMember]
        public string Group { get; set; }

        [DataMember]
        public string Cid { get; set; }

        [DataMember]
        public string Cid2 { get; set; }

        [DataMember]
        public int RetryCount { get; set; }

        [DataMember]
        public int RetryPass { get; set; }

        [DataMember]
        public TimeSpan RetryPeriod { get; set; }

        [DataMember]
        public TimeSpan MaxBackoffPeriod { get; set; }

        [DataMember]
        public bool ProgressiveBackoffEnabled { get; set; }

        public object[] GetIndex(string name)
        {
            switch (name)
            {
                case "StateWhen":
                    return new object[] { MiscUtils.ToPrimitiveType(State), MiscUtils.ToPrimitiveType(When) };
                case "BestBefore":
                    return new object[] { MiscUtils.ToPrimitiveType(BestBefore) };
                case "cid1":
                    return new object[] { Group == null ? null : MiscUtils.ToPrimitiveType(Group) };
            }
            throw new ArgumentException("No index " + name, "name");
        }

        public object GetPrimaryKey()
        {
            return MiscUtils.ToPrimitiveType(Id);
        }

        /// <summary>
        /// For NetworkManager.DumpContent.
        /// </summary>
        public JsonObject ToJsonObject()
        {
            var o = new JsonObject();
            var values = new Dictionary<string, string>
            {
                { "Id", Id }, { "Url", Url }, { "Method", Method.ToString() }, { "State", State.ToString() },
                { "When", When.ToString() }, { "BestBefore", BestBefore.ToString() }, { "Group", Group },
                { "Cid", Cid }, { "Cid2", Cid2 }, { "AsFile", AsFile.ToString() },
                { "RetryPass", RetryPass.ToString() }, { "RetryCount", RetryCount.ToString() },
            };
            foreach (var value in values)
            {
                o.Add(value.Key, JsonValue.CreateStringValue(value.Value ?? ""));
            }
            return o;
        }
    }
}
