using System;
using Windows.Data.Json;
using DraleRel.utils;

namespace DraleRel {
	/// <summary>
	/// Makes the AdBundle of one ad_markup of the server's reply.
	/// </summary>
	static class AdBundleLoader {
		/// <summary>
		/// The markup gives the id, campaign, expiry (seconds since 1970), the part URLs ("url" for
		/// the video, "postBundle" for the end card zip) and the template settings; its "adType"
		/// names an MRAID creative, else the bundle takes the given type. A streamed ad plays its
		/// parts from their URLs, so they are ready as they come.
		/// </summary>
		public static AdBundle CreateAdBundle(JsonObject adMarkup, string adType) {
			var ad = new AdBundle();
			ad.Id = adMarkup.GetNamedString("id");
			ad.Campaign = adMarkup.GetNamedString("campaign", "");
			ad.AdType = adMarkup.GetNamedString("adType", adType);
			ad.Status = AdBundleState.LOAD;
			ad.ReceivedAt = DateTime.Now;

			double expiry;
			if (MiscUtils.TryGetNamedValue<double>(adMarkup, "expiry", out expiry)) {
				ad.BestBefore = DateTimeOffset.FromUnixTimeSeconds((long)expiry).LocalDateTime;
			}

			string url;
			if (MiscUtils.TryGetNamedValue<string>(adMarkup, "url", out url) && !String.IsNullOrEmpty(url)) {
				ad.PartsUrls["video"] = url;
			}
			if (MiscUtils.TryGetNamedValue<string>(adMarkup, "postBundle", out url) && !String.IsNullOrEmpty(url)) {
				ad.PartsUrls["postBundle"] = url;
			}

			var settings = adMarkup.GetNamedObject("templateSettings", null);
			if (settings != null) {
				foreach (var setting in settings) {
					ad.TemplateSettingMap[setting.Key] = setting.Value.ValueType == JsonValueType.String ? setting.Value.GetString() : setting.Value.Stringify();
				}
			}

			if (ad.IsVideoPartStreaming()) {
				foreach (var part in ad.PartsUrls) {
					ad.PartsReady[part.Key] = part.Value;
				}
			}
			return ad;
		}
	}
}
