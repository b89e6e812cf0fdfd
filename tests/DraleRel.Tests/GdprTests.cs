/*
 * Runs the server with a gdpr block that marks the country as protected, and checks consent from
 * three sides. These are the dialog shown at play, the consent fields in the /ads, /config and
 * /report_ad bodies, and the publisher API that sets and reads the status. StartProtected installs
 * the block and then lets a test change the data. ClearDialogs empties the static
 * ContentDialog.Shown record and sets the static Answer used to reply to dialogs. Because that
 * state is static, each test clears it before the dialogs it expects.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Xunit;

namespace DraleRel.Tests
{
    /// <summary>
    /// GDPR consent, asked at play where the server says the country protects data, and
    /// set by the publisher.
    /// </summary>
    public class GdprTests
    {
        /// <summary>
        /// The caller's callback runs after the block is set, so it can overwrite a text in it
        /// (consent_message) or add top-level keys such as refresh_time_ms.
        /// </summary>
        static AppHost StartProtected(Action<JsonObject> data = null)
        {
            return AppHost.Start(d =>
            {
                d["gdpr"] = new JsonObject
                {
                    ["is_country_data_protected"] = true,
                    ["consent_title"] = "Your data",
                    ["consent_message"] = "May we use it?",
                    ["button_accept"] = "Yes",
                    ["button_deny"] = "No",
                    ["consent_message_version"] = "v7",
                };
                data?.Invoke(d);
            });
        }

        /// <summary>
        /// Called without an argument it sets Answer to null.
        /// </summary>
        static void ClearDialogs(Func<ContentDialog, Task<ContentDialogResult>> answer = null)
        {
            while (ContentDialog.Shown.TryDequeue(out _)) { }
            ContentDialog.Answer = answer;
        }

        /// <summary>
        /// Reads the user.gdpr object from a logged request's JSON body.
        /// </summary>
        static JsonNode Gdpr(AdServer.LoggedRequest request)
        {
            return request.Json["user"]["gdpr"];
        }

        [Fact]
        public async Task ConsentIsAskedAtPlayAndSentAfter()
        {
            // A message long enough to reach the library in several chunks, in characters of
            // three bytes.
            var message = "May we use it? " + new string('€', 6000);
            using (var host = StartProtected(d => d["gdpr"]["consent_message"] = message))
            {
                // Secondary is the deny button, whose text is "No" according to the check below.
                ClearDialogs(d => Task.FromResult(ContentDialogResult.Secondary));
                var control = await LoadTests.ShowControlUntilPlayable(host, "PLC_AUTO");
                // Before any answer, /ads reports the status as "unknown".
                Assert.Equal("unknown", (string)Gdpr(host.Server.Requests.First(r => r.Path == "/ads"))["consent_status"]);

                var end = await host.Play(control);
                var dialog = Assert.Single(ContentDialog.Shown);
                Assert.Equal(("Your data", "Yes", "No"), ((string)dialog.Title, dialog.PrimaryButtonText, dialog.SecondaryButtonText));
                // The whole message must reach the dialog unbroken: 6000 characters of three bytes
                // each, 18000 bytes in UTF-8.
                Assert.Contains(AppHost.Descendants(dialog), e => (e as TextBlock)?.Text == message);

                // The user said no; the ad plays all the same, and the answer goes with the report.
                await host.Server.WaitForRequestAsync(r => r.Query.Contains("event=postroll_view"), AppHost.Timeout);
                // The test sends close only after postroll_view, so the report follows a full
                // play.
                await host.Notify("close");
                await end.Task.WaitAsync(AppHost.Timeout);
                var gdpr = Gdpr(await host.Server.WaitForRequestAsync(r => r.Path == "/report_ad", AppHost.Timeout));
                // The deny answer becomes opted_out, with the library's own modal as source and
                // the server's version v7.
                Assert.Equal(("opted_out", "zenteza_modal", "v7"), ((string)gdpr["consent_status"], (string)gdpr["consent_source"], (string)gdpr["consent_message_version"]));
                Assert.True((long)gdpr["consent_timestamp"] > 0);
            }
        }

        [Fact]
        public async Task PublisherApiAndTheTimeoutWatch()
        {
            // A 2000 ms refresh time makes /config go out again soon enough for the waits below.
            using (var host = StartProtected(d => d["refresh_time_ms"] = 2000))
            {
                var ad = await LoadTests.StartAd(host);
                Assert.Null(ad.GetCurrentConsentStatus());
                await AppHost.Eventually(async () => ad.IsAdPlayable("PLC_AUTO"));
                await host.OnUI(() => Window.Current.Content = new Page());

                // The app stops while the dialog is open: the next start records a refusal by
                // timeout.
                ClearDialogs(d => new TaskCompletionSource<ContentDialogResult>().Task);
                var ignored = ad.PlayAdAsync(null, "PLC_AUTO");
                await AppHost.Eventually(async () => ContentDialog.Shown.Count == 1);
                host.Restart();
                ClearDialogs();
                ad = await LoadTests.StartAd(host);
                // After the restart, the unanswered dialog reads back as ZentezaConsentDenied.
                await AppHost.Eventually(async () => ad.GetCurrentConsentStatus() == ConsentStatus.ZentezaConsentDenied);
                Assert.Equal("v7", ad.GetConsentMessageVersion());
                // Only a /config whose status is no longer "unknown" is matched, and its status
                // must be opted_out_by_timeout.
                Assert.Equal("opted_out_by_timeout", (string)Gdpr(await host.Server.WaitForRequestAsync(r => r.Path == "/config" && (string)Gdpr(r)["consent_status"] != "unknown", AppHost.Timeout))["consent_status"]);

                // The publisher's answer is stored and sent with the next /config.
                ad.UpdateConsentStatus(ConsentStatus.ZentezaConsentAccepted, "p2");
                Assert.Equal((ConsentStatus?)ConsentStatus.ZentezaConsentAccepted, ad.GetCurrentConsentStatus());
                Assert.Equal("p2", ad.GetConsentMessageVersion());
                var gdpr = Gdpr(await host.Server.WaitForRequestAsync(r => r.Path == "/config" && (string)Gdpr(r)["consent_status"] == "opted_in", AppHost.Timeout));
                Assert.Equal(("publisher", "p2"), ((string)gdpr["consent_source"], (string)gdpr["consent_message_version"]));
                // DeniedByTimeout set by the publisher also reads back as ZentezaConsentDenied.
                ad.UpdateConsentStatus(ConsentStatus.ZentezaDeniedByTimeout, "p3");
                Assert.Equal((ConsentStatus?)ConsentStatus.ZentezaConsentDenied, ad.GetCurrentConsentStatus());

                // A stored answer is not asked again.
                await AppHost.Eventually(async () => ad.IsAdPlayable("PLC_AUTO"));
                Assert.NotNull(await ad.PlayAdAsync(null, "PLC_AUTO"));
                // Shown was emptied before the restart, so an empty record means no dialog was
                // asked.
                Assert.Empty(ContentDialog.Shown);
            }
        }

        [Fact]
        public async Task NoDialogForCreativesOrWithoutAGdprBlock()
        {
            using (var host = StartProtected())
            {
                ClearDialogs();
                var ad = await LoadTests.StartAd(host);
                await host.OnUI(() => Window.Current.Content = new Page());

                // An MRAID creative gets the server's texts as properties instead of the dialog.
                ad.LoadAd("PLC_MRAID");
                await AppHost.Eventually(async () => ad.IsAdPlayable("PLC_MRAID"));
                Assert.NotNull(await ad.PlayAdAsync(null, "PLC_MRAID"));
                var webView = await host.CreativeReady();
                // The consent flag and texts reach the page inside a JSON script rather than
                // through a dialog.
                Assert.Contains(webView.InvokedScripts, s => s.Contains("\"consentRequired\":true") && s.Contains("\"consentTitleText\":\"Your data\"") && s.Contains("\"consentAcceptButtonText\":\"Yes\""));
                Assert.Empty(ContentDialog.Shown);
            }

            using (var host = StartProtected(d => d["refresh_time_ms"] = 2000))
            {
                var ad = await LoadTests.StartAd(host);
                await host.OnUI(() => Window.Current.Content = new Page());

                // A config without a gdpr block turns consent off: the ad plays without asking.
                lock (host.Server.Data)
                {
                    host.Server.Data.Remove("gdpr");
                }
                // The wait goes on until the next /config without a gdpr block has turned consent
                // off.
                await AppHost.Eventually(async () => !InstanceManager.Environment["DraleRel"].GDPRManager.ConsentRequired);
                await AppHost.Eventually(async () => ad.IsAdPlayable("PLC_AUTO"));
                Assert.NotNull(await ad.PlayAdAsync(null, "PLC_AUTO"));
                // With consent off, no status is stored.
                Assert.Null(ad.GetCurrentConsentStatus());
                Assert.Empty(ContentDialog.Shown);
            }
        }
    }
}
