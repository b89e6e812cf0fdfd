// Stand-in for the ad server: the replies to /config, /ads, /will_play_ad, the ad parts and the reports.
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace AdServer
{
	public sealed partial class AdServer
	{
		static readonly byte[] s_video = new byte[2048];

		async Task<(int, string, byte[])> Reply(string method, string path, JsonNode body)
		{
			if (method == "POST" && path == "/will_play_ad")
			{
				double delay;
				lock (Data)
				{
					delay = Num(Data["will_play_ad_delay_ms"], 0);
				}
				await Task.Delay(TimeSpan.FromMilliseconds(delay));
			}
			lock (Data)
			{
				string[] parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
				if (method == "POST" && parts.Length == 1)
				{
					switch (parts[0])
					{
						case "config": return Config(Str(body?["app"]?["id"]));
						case "ads": return Ads(body);
						case "will_play_ad": return WillPlayAd(body);
						case "new":
						case "report_ad":
						case "ri": return Json(200, new JsonObject());
					}
				}
				if (parts.Length > 0 && (parts[0] == "tpat" || parts[0] == "cta"))
				{
					return Json(200, new JsonObject());
				}
				if (method == "GET" && parts.Length == 3 && parts[0] == "parts")
				{
					return Part(parts[1], parts[2]);
				}
				return (404, "text/plain", Array.Empty<byte>());
			}
		}

		(int, string, byte[]) Config(string appId)
		{
			if (!(Data["apps"] as JsonArray ?? new JsonArray()).Any(n => Str(n) == appId))
			{
				return Json(400, new JsonObject { ["code"] = "pubNotFound", ["message"] = "publisher app id not found" });
			}
			var endpoints = new JsonObject();
			foreach (var e in new[] { "new", "ads", "will_play_ad", "report_ad", "ri" })
			{
				endpoints[e] = BaseUrl + e;
			}
			var placements = new JsonArray();
			foreach (var p in Data["placements"] as JsonArray ?? new JsonArray())
			{
				placements.Add(new JsonObject { ["id"] = p["id"]?.DeepClone(), ["reference_id"] = p["reference_id"]?.DeepClone(), ["is_auto_cached"] = p["is_auto_cached"]?.DeepClone(), ["is_incentivized"] = p["is_incentivized"]?.DeepClone() });
			}
			var reply = new JsonObject
			{
				["endpoints"] = endpoints,
				["placements"] = placements,
				["config"] = new JsonObject { ["refresh_time"] = Num(Data["refresh_time_ms"], 60000) },
				["exception_reporting"] = false,
			};
			foreach (var key in new[] { "will_play_ad", "playback", "ri", "gdpr" })
			{
				if (Data[key] != null)
				{
					reply[key] = Data[key].DeepClone();
				}
			}
			return Json(200, reply);
		}

		(int, string, byte[]) Ads(JsonNode body)
		{
			JsonNode placements = body?["request"]?["placements"];
			if (placements is JsonValue)
			{
				placements = JsonNode.Parse(Str(placements));
			}
			string plc = Str((placements as JsonArray)?[0]);
			var ad = Data["ads"]?[plc ?? ""] as JsonObject;
			JsonObject markup;
			if (ad == null)
			{
				markup = new JsonObject { ["sleep"] = 60 };
			}
			else if (ad["sleep"] != null)
			{
				markup = new JsonObject { ["sleep"] = ad["sleep"].DeepClone() };
			}
			else
			{
				markup = Markup(ad, Str(body?["app"]?["id"]));
			}
			return AdsReply(plc, markup);
		}

		(int, string, byte[]) WillPlayAd(JsonNode body)
		{
			if (Data["will_play_ad_status"] != null)
			{
				return Json((int)Num(Data["will_play_ad_status"], 500), new JsonObject());
			}
			string plc = Str(body?["request"]?["placement"]?["reference_id"]);
			var ad = Data["stream"]?[plc ?? ""] as JsonObject;
			JsonObject markup = ad == null ? new JsonObject() : Markup(ad, Str(body?["app"]?["id"]));
			markup["shouldStream"] = ad != null;
			return AdsReply(plc, markup);
		}

		(int, string, byte[]) AdsReply(string plc, JsonObject markup)
		{
			return Json(200, new JsonObject { ["ads"] = new JsonArray(new JsonObject { ["placement_reference_id"] = plc, ["ad_markup"] = markup }) });
		}

		JsonObject Markup(JsonObject ad, string appId)
		{
			string c = Str(ad["campaign"]);
			string parts = BaseUrl + "parts/" + c + "/";
			var m = new JsonObject
			{
				["id"] = Guid.NewGuid().ToString(),
				["app_id"] = appId ?? "",
				["campaign"] = c,
				["expiry"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + (long)Num(ad["expiry_seconds"], 3600),
			};
			if (ad["video"]?.GetValueKind() != JsonValueKind.False)
			{
				m["url"] = parts + "video.mp4";
			}
			if (ad["endcard"] != null)
			{
				m["postBundle"] = parts + "postBundle.zip";
			}
			foreach (var key in new[] { "adType", "template_type", "templateSettings", "mraidContent" })
			{
				if (ad[key] != null)
				{
					m[key] = ad[key].DeepClone();
				}
			}
			if (ad["template"] != null)
			{
				// An MRAID creative: its template zip, and its index page as a cacheable replacement.
				m["templateURL"] = parts + "template.zip";
				var settings = m["templateSettings"] as JsonObject ?? new JsonObject();
				settings["cacheable_replacements"] = new JsonObject { ["DESIGN_FRAMEWORK_INDEX"] = new JsonObject { ["url"] = parts + "index.html", ["extension"] = "html" } };
				m["templateSettings"] = settings;
			}
			m["showClose"] = ad["showClose"]?.DeepClone() ?? 0;
			m["showCloseIncentivized"] = ad["showCloseIncentivized"]?.DeepClone() ?? 0;
			m["delay"] = 0;
			m["callToActionUrl"] = BaseUrl + "cta/" + c;
			m["callToActionDest"] = ad["callToActionDest"]?.DeepClone() ?? "https://store.example/app";
			var tpat = new JsonObject();
			var percentages = new JsonArray();
			foreach (var (p, n) in new[] { ("0.25", "25"), ("0.5", "50"), ("0.75", "75"), ("1.0", "100") })
			{
				percentages.Add(new JsonObject { ["checkpoint"] = p, ["urls"] = Tpat("play_percentage_" + n, c) });
			}
			tpat["play_percentage"] = percentages;
			foreach (var e in new[] { "postroll_view", "postroll_click", "video_close", "mute", "unmute" })
			{
				tpat[e] = Tpat(e, c);
			}
			m["tpat"] = tpat;
			return m;
		}

		JsonArray Tpat(string evt, string campaign)
		{
			return new JsonArray(BaseUrl + "tpat?event=" + evt + "&campaign=" + Uri.EscapeDataString(campaign));
		}

		(int, string, byte[]) Part(string campaign, string file)
		{
			JsonObject ad = null;
			foreach (var table in new[] { "ads", "stream" })
			{
				foreach (var kv in Data[table] as JsonObject ?? new JsonObject())
				{
					if (kv.Value is JsonObject o && Str(o["campaign"]) == campaign)
					{
						ad = o;
					}
				}
			}
			string part = file == "video.mp4" ? "video" : file == "postBundle.zip" ? "postBundle" : file == "template.zip" ? "templateURL" : file == "index.html" ? "DESIGN_FRAMEWORK_INDEX" : null;
			if (ad == null || part == null || Str(ad["bad_part"]) == part)
			{
				return (404, "text/plain", Array.Empty<byte>());
			}
			if (part == "video")
			{
				return (200, "video/mp4", s_video);
			}
			// The end card zip is made of the "endcard" folder, a creative's template of its
			// "template" folder, whose index.html is also served alone.
			string folder = Path.Combine(dataFolder, Str(part == "postBundle" ? ad["endcard"] : ad["template"]) ?? "");
			if (!Directory.Exists(folder))
			{
				return (404, "text/plain", Array.Empty<byte>());
			}
			if (part == "DESIGN_FRAMEWORK_INDEX")
			{
				return (200, "text/html", File.ReadAllBytes(Path.Combine(folder, "index.html")));
			}
			using (var ms = new MemoryStream())
			{
				using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
				{
					foreach (var f in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
					{
						zip.CreateEntryFromFile(f, Path.GetRelativePath(folder, f).Replace('\\', '/'));
					}
				}
				return (200, "application/zip", ms.ToArray());
			}
		}

		// Text other than ASCII goes out as UTF-8, as a server sends it, not as \u escapes.
		static readonly JsonSerializerOptions s_replyOptions = new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(System.Text.Unicode.UnicodeRanges.All) };

		static (int, string, byte[]) Json(int status, JsonNode node)
		{
			return (status, "application/json", Encoding.UTF8.GetBytes(node.ToJsonString(s_replyOptions)));
		}

		/// <summary>
		/// A node as text: a string's value, anything else as its JSON (the library sends numeric-looking
		/// values as numbers).
		/// </summary>
		static string Str(JsonNode n)
		{
			return n == null ? null : n.GetValueKind() == JsonValueKind.String ? n.GetValue<string>() : n.ToJsonString();
		}

		static double Num(JsonNode n, double fallback)
		{
			return n == null ? fallback : double.Parse(Str(n), CultureInfo.InvariantCulture);
		}
	}
}
