using System;
using Windows.Data.Json;
using DraleRel.utils;

namespace DraleRel {
	/// <summary>
	/// Makes the AdBundle of one ad_markup of the server's reply.
	/// </summary>
	static class AdBundleLoader {
		/// <summary>
		/// The markup gives the id, campaign, expiry (seconds since 1970), the parts to download
		/// ("url" for the video, "postBundle" for the end card zip, "templateURL" for a creative's
		/// template zip, and the cacheable replacements of its template settings) and the normal
		/// replacements; its "adType" names an MRAID creative, else the bundle takes the given
		/// type. A streamed ad plays its parts from their URLs, so they are ready as they come.
		/// </summary>
		public static AdBundle CreateAdBundle(JsonObject adMarkup, string adType) {
			var ad = new AdBundle();
			ad.Id = adMarkup.GetNamedString(Constants.RESPONSE_ID);
			ad.Campaign = adMarkup.GetNamedString(Constants.RESPONSE_CAMPAIGN, "");
			ad.AdType = adMarkup.GetNamedString(Constants.RESPONSE_ADTYPE, adType);
			ad.Status = AdBundleState.LOAD;
			ad.ReceivedAt = DateTime.Now;

			double expiry;
			if (MiscUtils.TryGetNamedValue<double>(adMarkup, Constants.RESPONSE_EXPIRY, out expiry)) {
				ad.BestBefore = DateTimeOffset.FromUnixTimeSeconds((long)expiry).LocalDateTime;
			}

			string url;
			if (MiscUtils.TryGetNamedValue<string>(adMarkup, Constants.RESPONSE_URL, out url) && !String.IsNullOrEmpty(url)) {
				ad.PartsUrls[Constants.ADPART_VIDEO] = url;
			}
			if (MiscUtils.TryGetNamedValue<string>(adMarkup, Constants.RESPONSE_POSTBUNDLE, out url) && !String.IsNullOrEmpty(url)) {
				ad.PartsUrls[Constants.ADPART_POSTBUNDLE] = url;
			}
			if (MiscUtils.TryGetNamedValue<string>(adMarkup, Constants.RESPONSE_TEMPLATEURL, out url) && !String.IsNullOrEmpty(url)) {
				ad.PartsUrls[Constants.ADPART_TEMPLATEURL] = url;
			}

			var settings = adMarkup.GetNamedObject(Constants.RESPONSE_TEMPLATESETTINGS, null);
			if (settings != null) {
				var normal = settings.GetNamedObject(Constants.RESPONSE_NORMALREPLACEMENTS, null);
				if (normal != null) {
					foreach (var setting in normal) {
						ad.TemplateSettingMap[setting.Key] = setting.Value.ValueType == JsonValueType.String ? setting.Value.GetString() : setting.Value.Stringify();
					}
				}
				// A cacheable replacement is downloaded; its local path then takes its place.
				var cacheable = settings.GetNamedObject(Constants.RESPONSE_CACHEABLEREPLACEMENTS, null);
				if (cacheable != null) {
					foreach (var setting in cacheable) {
						ad.PartsUrls[setting.Key] = setting.Value.GetObject().GetNamedString(Constants.RESPONSE_URL);
					}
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
