/*
 * Holds one ad of a placement as a serializable database row. Its data-contract properties record
 * the ad's state, expiry and type, and, per part name, the download URL, the ready location, the
 * saved date and the PartsMD5 value. The helper methods classify the ad by its parts and type.
 * GetIndex and GetPrimaryKey give the store its "State" and "BestBefore" index keys and its Id
 * key.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Windows.Data.Json;
using DraleRel.utils;

namespace DraleRel {
	/// <summary>
	/// One ad of a placement as the server sent it, with the parts to download ("video",
	/// "postBundle", "templateURL", the cacheable replacements) and, once they are in, where they
	/// are and how they looked when saved.
	/// </summary>
	[DataContract]
	class AdBundle : DBEntity {
		/// <summary>
		/// A fresh GUID only until AdBundleLoader replaces it with the markup's id.
		/// </summary>
		[DataMember]
		public string Id { get; set; } = Guid.NewGuid().ToString();
		[DataMember]
		public AdBundleState Status { get; set; } = AdBundleState.NEW;
		/// <summary>
		/// With no expiry in the markup the ad keeps MaxValue, so it sorts last on the BestBefore
		/// index.
		/// </summary>
		[DataMember]
		public DateTime BestBefore { get; set; } = DateTime.MaxValue;
		[DataMember]
		public DateTime ReceivedAt { get; set; } = DateTime.Now;
		[DataMember]
		public string Campaign { get; set; }
		[DataMember]
		public string AdType { get; set; }
		[DataMember]
		public string RequestAd { get; set; }
		[DataMember]
		public TimeSpan ReadyIn { get; set; } = TimeSpan.FromMilliseconds(0);
		/// <summary>
		/// The bundle's own subfolder of the namespace folder, so its files can be deleted together.
		/// </summary>
		[DataMember]
		public string LocalCacheFolderName { get; set; } = Guid.NewGuid().ToString("N");
		/// <summary>
		/// Keyed by part name; the keys of cacheable template replacements are added as parts
		/// alongside the "video", "postBundle" and "templateURL" ones.
		/// </summary>
		[DataMember]
		public Dictionary<string, string> PartsUrls { get; set; } = new Dictionary<string, string>();
		/// <summary>
		/// A part is listed here only once its location is known; for a streamed ad the loader
		/// copies every URL in at creation.
		/// </summary>
		[DataMember]
		public Dictionary<string, string> PartsReady { get; set; } = new Dictionary<string, string>();
		[DataMember]
		public Dictionary<string, DateTimeOffset> PartsDate { get; set; } = new Dictionary<string, DateTimeOffset>();
		[DataMember]
		public Dictionary<string, string> PartsMD5 { get; set; } = new Dictionary<string, string>();
		[DataMember]
		public Dictionary<string, string> TemplateSettingMap { get; set; } = new Dictionary<string, string>();

		public bool IsVideoPartExist() {
			return PartsUrls.ContainsKey(Constants.ADPART_VIDEO);
		}

		public bool IsWebPartExist() {
			// An MRAID ad counts as having a web part even without a postBundle URL.
			return PartsUrls.ContainsKey(Constants.ADPART_POSTBUNDLE) || IsMraidAd();
		}

		public bool IsVideoPartStreaming() {
			return AdType == Constants.AD_TYPE_STREAMING;
		}

		public bool IsMraidAd() {
			return AdType == Constants.AD_TYPE_ZENTEZA_MRAID || AdType == Constants.AD_TYPE_THIRD_PARTY_MRAID;
		}

		/// <summary>
		/// Leaves out the dates, MD5 values, settings, cache folder and ReadyIn; a null Campaign or
		/// AdType is written as "", and dates use DateTime.ToString's culture-dependent format.
		/// </summary>
		public JsonObject ToJsonObject() {
			var o = new JsonObject();
			o.Add("Id", JsonValue.CreateStringValue(Id));
			o.Add("Status", JsonValue.CreateStringValue(Status.ToString()));
			o.Add("BestBefore", JsonValue.CreateStringValue(BestBefore.ToString()));
			o.Add("ReceivedAt", JsonValue.CreateStringValue(ReceivedAt.ToString()));
			o.Add("Campaign", JsonValue.CreateStringValue(Campaign ?? ""));
			o.Add("AdType", JsonValue.CreateStringValue(AdType ?? ""));
			o.Add("PartsUrls", MiscUtils.DictionaryToJson(PartsUrls));
			o.Add("PartsReady", MiscUtils.DictionaryToJson(PartsReady));
			return o;
		}

		/// <summary>
		/// The index named "State" reads Status; any other name but "BestBefore" throws
		/// ArgumentException.
		/// </summary>
		public object[] GetIndex(string name) {
			switch (name) {
			case "State":
				return new object[] { Status.ToPrimitiveType() };
			case "BestBefore":
				return new object[] { BestBefore.ToPrimitiveType() };
			default:
				throw new ArgumentException("Unknown index " + name, "name");
			}
		}

		public object GetPrimaryKey() {
			return Id.ToPrimitiveType();
		}
	}
}
