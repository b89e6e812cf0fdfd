using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using DraleRel.utils;

namespace DraleRel.adplay
{
    /// <summary>
    /// Plays the ad's "video" part (a local file URI or a streamed URL) and reports its progress
    /// to the SDK interface: seconds played and percent complete (0 to 100), and each quarter
    /// played as a play_percentage tracking event.
    /// </summary>
    class VideoViewController : AdViewController
    {
        public static string VideoViewControllerTag = "VideoViewController";

        /// <summary>
        /// Command ids of the incentivized dialog. AdViewContainer's gamepad handler sets
        /// DialogResult to the same values: B closes, A continues.
        /// </summary>
        private const int DialogClose = 1;
        private const int DialogContinue = 2;

        private Grid videoRootGrid;
        private MediaElement mediaElement;
        private DispatcherTimer progressTimer;
        private IDiagnosticLog Log;

        private Task<bool> loadTask;
        private TaskCompletionSource<bool> opened;
        private TimeSpan openTimeout = TimeSpan.FromSeconds(30);
        private bool playing;
        private bool ended;
        private int quartersReported;
        private TimeSpan suspendedPosition;
        private bool suspendedPlaying;

        public VideoViewController(AdContext adContext) : base(adContext)
        {
            Log = InstanceManager.Environment[adContext.Namespace].GetLogger<VideoViewController>();
            createView();
        }

        private void createView()
        {
            videoRootGrid = new Grid() { Name = "videoRootGrid" };
            MiscUtils.SetZentezaAutomationID(videoRootGrid);

            mediaElement = new MediaElement() { Name = "mediaElement", AutoPlay = false };
            MiscUtils.SetZentezaAutomationID(mediaElement);
            mediaElement.MediaOpened += MediaElement_MediaOpened;
            mediaElement.MediaFailed += MediaElement_MediaFailed;
            mediaElement.MediaEnded += MediaElement_MediaEnded;
            mediaElement.Tapped += MediaElement_Tapped;
            videoRootGrid.Children.Add(mediaElement);

            progressTimer = new DispatcherTimer();
            progressTimer.Interval = TimeSpan.FromMilliseconds(250);
            progressTimer.Tick += ProgressTimer_Tick;

            // The view is created hidden and appears once show() is called.
            hide();
        }

        public override void Dispose()
        {
            progressTimer.Stop();
            progressTimer.Tick -= ProgressTimer_Tick;
            mediaElement.MediaOpened -= MediaElement_MediaOpened;
            mediaElement.MediaFailed -= MediaElement_MediaFailed;
            mediaElement.MediaEnded -= MediaElement_MediaEnded;
            mediaElement.Tapped -= MediaElement_Tapped;
            mediaElement.Stop();
            mediaElement.Source = null;
            opened?.TrySetResult(false);

            base.Dispose();
        }

        public TimeSpan VideoLength
        {
            get { return mediaElement.NaturalDuration.HasTimeSpan ? mediaElement.NaturalDuration.TimeSpan : TimeSpan.Zero; }
        }

        /// <summary>
        /// The whole length once the video has ended.
        /// </summary>
        public TimeSpan PlayPosition
        {
            get { return ended ? VideoLength : mediaElement.Position; }
        }

        public bool Muted
        {
            get { return mediaElement.IsMuted; }
            set { mediaElement.IsMuted = value; }
        }

        /// <summary>
        /// Opens the media again after a resume and goes back to the position and play state
        /// SaveSuspendingState kept.
        /// </summary>
        public async Task ReloadMediaElement()
        {
            await MiscUtils.ExecuteTaskInUIThreadAsync(async () =>
            {
                Uri source = mediaElement.Source;
                stopPlaying();
                // Reset first, so the same source is opened again.
                mediaElement.Source = null;
                if (source != null && await openMedia(source))
                {
                    mediaElement.Position = suspendedPosition;
                    if (suspendedPlaying)
                    {
                        startPlaying();
                    }
                }
            }, Log);
        }

        public void SaveSuspendingState()
        {
            suspendedPosition = mediaElement.Position;
            suspendedPlaying = playing;
        }

        /// <summary>
        /// True once the media opened within the timeout; false when it failed or timed out.
        /// </summary>
        public override async Task<bool> Load(AdBundle ad, TimeSpan timeout)
        {
            bool result = false;
            await MiscUtils.ExecuteTaskInUIThreadAsync(async () =>
            {
                openTimeout = timeout;
                ended = false;
                Muted = !getAdContext().AdConfig.SoundEnabled;
                mediaElement.Volume = MiscUtils.MakeSureVolumeInRange(getAdContext().AdConfig.Volume, Log);

                loadTask = openMedia(new Uri(ad.PartsReady["video"]));
                result = await loadTask;
            }, Log);
            return result;
        }

        private async Task<bool> openMedia(Uri source)
        {
            var current = new TaskCompletionSource<bool>();
            opened = current;
            mediaElement.Source = source;

            if (await Task.WhenAny(current.Task, Task.Delay(openTimeout)) != current.Task)
            {
                Log.Warn("Video {0} did not open within {1}", source, openTimeout);
                current.TrySetResult(false);
            }
            return await current.Task;
        }

        private void MediaElement_MediaOpened(object sender, RoutedEventArgs e)
        {
            opened?.TrySetResult(true);
        }

        private void MediaElement_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            Log.Error("Video {0} failed: {1}", mediaElement.Source, e.ErrorMessage);
            opened?.TrySetResult(false);
        }

        private async void MediaElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            try
            {
                stopPlaying();
                ended = true;
                await reportProgress(VideoLength);
                await getSdkInterface().reportVideoPlayFinished();
            }
            catch (Exception ex)
            {
                Log?.Error(ex.ToString());
            }
        }

        private async void ProgressTimer_Tick(object sender, object e)
        {
            try
            {
                await reportProgress(mediaElement.Position);
            }
            catch (Exception ex)
            {
                Log?.Error(ex.ToString());
            }
        }

        private async Task reportProgress(TimeSpan position)
        {
            // The SDK interface is gone once the ad has ended.
            ISDKCommandInterface sdk = getSdkInterface();
            double length = VideoLength.TotalSeconds;
            if (sdk != null && length > 0)
            {
                double percent = 100.0 * position.TotalSeconds / length;
                await sdk.reportVideoPlayProgress(position.TotalSeconds, percent);
                while (quartersReported < 4 && percent >= 25 * (quartersReported + 1))
                {
                    quartersReported++;
                    await sdk.tpatAsync(string.Format(Constants.TPAT_PLAY_FORMAT, 25 * quartersReported));
                }
            }
        }

        /// <summary>
        /// A video that is clickable as a whole (the ad's cta_overlay click_area above 0) takes a
        /// tap as a call to action.
        /// </summary>
        private async void MediaElement_Tapped(object sender, TappedRoutedEventArgs e)
        {
            try
            {
                if (await getSdkInterface().isFullVideoClickableInWidgetView())
                {
                    await getSdkInterface().actionAsync(ClickEvent.Action.CTA);
                }
            }
            catch (Exception ex)
            {
                Log?.Error(ex.ToString());
            }
        }

        private void startPlaying()
        {
            playing = true;
            mediaElement.Play();
            progressTimer.Start();
        }

        private void stopPlaying()
        {
            if (playing)
            {
                playing = false;
                progressTimer.Stop();
                mediaElement.Pause();
            }
        }

        /// <summary>
        /// Every activation plays from the start, so a replay restarts an ended video.
        /// </summary>
        protected override void show()
        {
            videoRootGrid.Visibility = Visibility.Visible;
            ended = false;
            quartersReported = 0;
            mediaElement.Position = TimeSpan.Zero;
            startPlaying();
        }

        /// <summary>
        /// Pauses, so PlayPosition still tells how far the video got.
        /// </summary>
        protected override void hide()
        {
            stopPlaying();
            videoRootGrid.Visibility = Visibility.Collapsed;
        }

        public override bool Pause()
        {
            stopPlaying();
            return true;
        }

        public override bool ContinuePlay()
        {
            if (!ended)
            {
                startPlaying();
            }
            return true;
        }

        /// <summary>
        /// Back or close act only once the widget shows its close button. Closing an incentivized
        /// video before its end asks first: Continue plays on, Close ends the video.
        /// </summary>
        public override async Task<bool> RequestClose()
        {
            ISDKCommandInterface sdk = getSdkInterface();
            if (!await sdk.isCloseBtnEnabledInWidgetView())
            {
                return false;
            }

            if (getAdContext().AdConfig.Incentivized && !ended)
            {
                Pause();
                if (await showIncentivizedDialog(sdk) != DialogClose)
                {
                    ContinuePlay();
                    return false;
                }
            }

            await sdk.closeAsync(false);
            return true;
        }

        /// <summary>
        /// Enter continues and Escape closes. While the dialog is up, CancelDialogSource lets the
        /// gamepad answer: it sets DialogResult and cancels, which takes the dialog down.
        /// </summary>
        private async Task<int> showIncentivizedDialog(ISDKCommandInterface sdk)
        {
            var config = getAdContext().AdConfig;
            var dialog = new MessageDialog(config.IncentivizedDialogBody, config.IncentivizedDialogTitle);
            dialog.Commands.Add(new UICommand(config.IncentivizedDialogCloseButton) { Id = DialogClose });
            dialog.Commands.Add(new UICommand(config.IncentivizedDialogContinueButton) { Id = DialogContinue });
            dialog.DefaultCommandIndex = 1;
            dialog.CancelCommandIndex = 0;

            var cancelSource = new CancellationTokenSource();
            sdk.DialogResult = 0;
            sdk.CancelDialogSource = cancelSource;
            try
            {
                IUICommand command = await dialog.ShowAsync().AsTask(cancelSource.Token);
                sdk.DialogResult = (int)command.Id;
            }
            catch (OperationCanceledException)
            {
                // The gamepad has set DialogResult.
            }
            finally
            {
                sdk.CancelDialogSource = null;
                cancelSource.Dispose();
            }
            return sdk.DialogResult;
        }

        /// <summary>
        /// Completes with Load's result, so AdViewContainer shows the video only once it opened.
        /// </summary>
        public override Task<bool> GetCompletionTask()
        {
            return loadTask;
        }

        public override string Tag()
        {
            return VideoViewControllerTag;
        }

        public override UIElement GetView()
        {
            return videoRootGrid;
        }

        public override bool IsNeedReload()
        {
            return false;
        }
    }
}
