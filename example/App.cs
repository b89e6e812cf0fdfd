using System;
using DraleRel;
using DraleRel.UI;
using Windows.ApplicationModel.Activation;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace Example
{
    /// <summary>
    /// Usage: Example [apiEndpoint] [appId] [placements] [placement]
    /// Puts a page holding the ad control into the window, prints the control's events, plays the
    /// ad once it is playable and exits after the ad ends.
    /// </summary>
    sealed class App : Application
    {
        static string[] s_args;

        static void Main(string[] args)
        {
            s_args = args;
            Application.Start(p => new App());
        }

        protected override void OnLaunched(LaunchActivatedEventArgs e)
        {
            var control = new ZentezaAdControl
            {
                ApiEndpoint = Arg(0, "http://127.0.0.1:5055/"),
                AppID = Arg(1, "app_test"),
                Placements = Arg(2, "PLC_LOAD"),
                Placement = Arg(3, "PLC_LOAD")
            };
            bool played = false;
            CoreDispatcher dispatcher = Window.Current.CoreWindow.Dispatcher;

            control.Diagnostic += (s, d) => Console.WriteLine("Diagnostic: " + d);
            control.OnInitCompleted += (s, c) =>
            {
                Console.WriteLine("OnInitCompleted: Initialized={0} {1}", c.Initialized, c.Error);
                if (!c.Initialized)
                {
                    Exit();
                    return;
                }
                // A placement that is not cached on its own is loaded now.
                var ignored = dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => control.LoadAd());
            };
            control.OnAdPlayableChanged += (s, p) =>
            {
                Console.WriteLine("OnAdPlayableChanged: {0} {1}", p.Placement, p.AdPlayable);
                if (p.AdPlayable && !played)
                {
                    played = true;
                    // The control belongs to the UI thread, so the ad is played from there.
                    var ignored = dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
                    {
                        Console.WriteLine("PlayAdAsync: " + await control.PlayAdAsync());
                    });
                }
            };
            control.OnAdStart += (s, a) => Console.WriteLine("OnAdStart: {0} {1}", a.Id, a.Placement);
            control.OnAdEnd += (s, a) =>
            {
                Console.WriteLine("OnAdEnd: {0} {1} completed={2} cta={3} watched={4}", a.Id, a.Placement, a.IsCompletedView, a.CallToActionClicked, a.WatchedDuration);
                Exit();
            };

            Window.Current.Content = new Page { Content = control };
        }

        static string Arg(int index, string fallback)
        {
            return s_args.Length > index ? s_args[index] : fallback;
        }
    }
}
