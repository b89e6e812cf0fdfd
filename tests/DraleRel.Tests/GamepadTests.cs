using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Xunit;

namespace DraleRel.Tests
{
    /// <summary>
    /// The gamepad, through the XInput stand-in beside the tests (stubs/xinput): B closes,
    /// the D-pad moves the focus and A clicks on the end card.
    /// </summary>
    public class GamepadTests
    {
        const int DpadLeft = 4, DpadRight = 8, A = 4096, B = 8192;

        [DllImport("libc")]
        static extern int setenv(string name, string value, int overwrite);

        static readonly string s_buttons = Path.Combine(Directory.CreateTempSubdirectory("DraleRel.Pad").FullName, "buttons");

        static GamepadTests()
        {
            // The stand-in reads the process's native environment, which
            // Environment.SetEnvironmentVariable does not change on Linux.
            setenv("DRALEREL_XINPUT_FILE", s_buttons, 1);
        }

        static void Hold(int buttons)
        {
            File.WriteAllText(s_buttons + ".new", buttons.ToString());
            File.Move(s_buttons + ".new", s_buttons, true);
        }

        /// <summary>
        /// Holds the buttons (XInput's wButtons mask) for a few of the player's 50 ms polls, or
        /// until the player has done what it should, then lets go.
        /// </summary>
        static async Task Press(int buttons, Func<bool> done = null)
        {
            Hold(buttons);
            await Task.Delay(200);
            await AppHost.Eventually(async () => done?.Invoke() != false);
            Hold(0);
            await Task.Delay(200);
        }

        /// <summary>
        /// Plays the placement's ad until its end card (or creative) is in the WebView.
        /// </summary>
        static async Task<(WebView, TaskCompletionSource<AdEndEventArgs>)> PlayToEndCard(AppHost host, string placement)
        {
            var control = await LoadTests.ShowControlUntilPlayable(host, placement, callLoadAd: true);
            var end = await host.Play(control);
            await host.Server.WaitForRequestAsync(r => r.Query.Contains("event=postroll_view"), AppHost.Timeout);
            return (await host.WebView(), end);
        }

        /// <summary>
        /// The scripts that the keys sent to the page, as "focus {tab index}", "click" or "download".
        /// </summary>
        static string[] KeyScripts(WebView webView)
        {
            return webView.InvokedScripts.Select(s => s.Contains("change focus") ? "focus " + s[s.IndexOf("tabIndex == ") + 12]
                : s.Contains("activeElement.click()") ? "click" : s.Contains("doSomething('download')") ? "download" : null).Where(s => s != null).ToArray();
        }

        [Fact]
        public async Task BOnTheEndCardEndsTheAd()
        {
            using (var host = AppHost.Start())
            {
                var (_, end) = await PlayToEndCard(host, "PLC_AUTO");
                await Press(B, () => end.Task.IsCompleted);
                var result = await end.Task;
                Assert.Equal(("PLC_AUTO", true, false), (result.Placement, result.IsCompletedView, result.CallToActionClicked));
            }
        }

        [Fact]
        public async Task DpadMovesTheFocusAndAClicks()
        {
            using (var host = AppHost.Start())
            {
                // The end card: A asks it to download; the D-pad is not read there.
                var (webView, _) = await PlayToEndCard(host, "PLC_AUTO");
                await Press(DpadRight);
                await Press(DpadLeft);
                await Press(A, () => KeyScripts(webView).Length > 0);
                Assert.Equal(new[] { "download" }, KeyScripts(webView));

                // An MRAID creative: the D-pad moves the focus over tab indexes 1 to 3, A clicks.
                host.Restart();
                (webView, _) = await PlayToEndCard(host, "PLC_MRAID");
                foreach (var (buttons, count) in new[] { (DpadRight, 1), (DpadLeft, 2), (A, 3) })
                {
                    await Press(buttons, () => KeyScripts(webView).Length == count);
                }
                Assert.Equal(new[] { "focus 1", "focus 3", "click" }, KeyScripts(webView));
            }
        }
    }
}
