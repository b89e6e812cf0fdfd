/*
 * Runs one ad's playback inside a XAML Page whose black root Grid holds a widget, a video and a
 * web view controller. Each controller is keyed by a string tag in viewControllers, and
 * viewControllerState records whether its last Load succeeded. Initialize creates the three
 * controllers and completes the initialized task; LoadAdAsync waits on that task, loads the ad's
 * parts and picks the tag that starts playback; PlayAd then activates it. activateViewController
 * is the single switch point between controllers, and activating the empty tag ends the ad and
 * raises OnStartEnd. Window activation, suspend/resume, a 500 ms visibility timer, key input and
 * SDK commands from the ad content all feed pause, resume and close requests into that same path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using DraleRel.utils;
using Windows.Data.Json;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Core;
using Windows.System;
using Windows.Foundation;

namespace DraleRel.adplay {

    internal sealed partial class AdViewContainer : ISDKCommandInterface, IAdViewPlay, IDisposable {

        /// <summary>
        /// Ordered playback stages, numbered from 0 at Inited.
        /// </summary>
        private enum PlayState {
            Inited = 0,
            VideoLoaded,
            VideoPlaying,
            PostBundleLoaded,
            ShowPostBundle,
            Ended
        }

        private IDiagnosticLog Log;

        public Page Page { get; private set; }
        public bool IsStreaming { get; private set; }
        /// <summary>
        /// Set to true only by MainView_Unloaded, when the page unloads while no MRAID expand is in
        /// progress.
        /// </summary>
        public bool EndUnexpectedly { get; private set; }

        private Grid m_rootGrid;

        /// <summary>
        /// Maps a controller tag to its controller. removeViewController leaves the key in place
        /// with a null value until createViewController stores a new controller, so readers may get
        /// null.
        /// </summary>
        internal ConcurrentDictionary<string, AdViewController> viewControllers = new ConcurrentDictionary<string, AdViewController>();
        /// <summary>
        /// Maps a tag to whether that controller's last Load succeeded. createViewController resets
        /// it to false. activateViewController only switches to a tag whose value is true, with the
        /// empty tag as the one exception.
        /// </summary>
        private ConcurrentDictionary<string, bool> viewControllerState = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// Each entry has Handle_KeyInput attached and was started by addKeyInput.
        /// </summary>
        private List<IKeyInput> keyInputs = new List<IKeyInput>();

        private NetworkManager netManager;

        private AdBundle currentAd;
        public AdBundle Ad { get { return currentAd; } }

        private AdStatistics adStatistics;

        private AdContext adContext;
        public AdContext AdContext { get { return adContext; } }

        private EarlyRewardManager m_earlyRewardManager;

        /// <summary>
        /// ctaURL comes from callToActionUrl and ctaURLResolved from callToActionDest in the ad's
        /// request JSON. actionAsync opens the resolved one first.
        /// </summary>
        private Uri ctaURL, ctaURLResolved;

        /// <summary>
        /// Empty means no controller is showing, either before playback or after the ad ended.
        /// </summary>
        internal string activeControllerTag = string.Empty;
        /// <summary>
        /// Chosen by doLoadAdAsync as the first controller PlayAd activates. Activating this tag
        /// triggers the start-of-play statistics.
        /// </summary>
        private string initControllerTag = string.Empty;

        /// <summary>
        /// Group name for CTA follow-up requests, so NetManager_RequestComplete can pick out only
        /// those failures.
        /// </summary>
        private string nsCTA;
        private string ns;

        /// <summary>
        /// Last progress value reported by reportVideoPlayProgress, written on the UI thread.
        /// </summary>
        private double videoPlayedSeconds = 0.0;

        /// <summary>
        /// Makes OnStartEnd(false) fire once per ad. setAd resets it only when a different AdBundle
        /// instance arrives.
        /// </summary>
        private bool AdPlayFirstTime = true;

        /// <summary>
        /// True while the resume task reloads the media element. It stops a second Resuming event
        /// from starting another reload and makes processBackPressed ignore back presses.
        /// </summary>
        private bool resuming = false;

        /// <summary>
        /// Last visibility verdict for an embedded ad, starting as visible. PauseVideo only pauses
        /// or continues the controller while this is true, so a hidden ad is not restarted by
        /// window activation.
        /// </summary>
        private bool m_isEmbeddedAdMostlyVisible = true;

        /// <summary>
        /// Samples the embedded ad's visibility every 500 ms. It runs only between PlayAd or
        /// PauseVideo(false) and PauseVideo(true).
        /// </summary>
        private DispatcherTimer checkAdViewPositionTimer;

        /// <summary>
        /// Completed by initializeViewControllers once all three controllers exist; LoadAdAsync
        /// awaits it so loading never starts before creation. SetResult can complete it only once,
        /// so Initialize must run only once per instance.
        /// </summary>
        private TaskCompletionSource<bool> initialized;

        /// <summary>
        /// Set by handleKeyForDialog before it cancels CancelDialogSource: 2 for the A key, 1 for
        /// the B key.
        /// </summary>
        public int DialogResult { get; set; }
        /// <summary>
        /// While this is non-null, handleVideoKeyinput sends every key to dialog handling first.
        /// </summary>
        public System.Threading.CancellationTokenSource CancelDialogSource { get; set; }

        public string Placement { get; private set; }

        /// <summary>
        /// Raised with false on the first activation of the initial controller, and with true when
        /// the ad ends or an activation fails.
        /// </summary>
        public event EventHandler<StartEndEvent> OnStartEnd;

        /// <summary>
        /// Construct the root grid.
        /// </summary>
        private void constructPage() {
            // A single star-sized row fills the page so every controller view shares one cell and
            // overlays the others.
            m_rootGrid = new Grid() {
                Name = "rootGridAdViewContainer",
            };
            MiscUtils.SetZentezaAutomationID(m_rootGrid);

            // Opaque black, since alpha is 255.
            m_rootGrid.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 0, 0));

            m_rootGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
        }

        /// <summary>
        /// Builds the page, hooks unload and tap handlers, subscribes to network, lifecycle and
        /// window-activation events, and prepares the visibility timer. Controllers are created
        /// later by Initialize. Window.Current and DispatcherTimer need a UI thread here.
        /// </summary>
        public AdViewContainer(string ns) {
            this.ns = ns;
            // Every environment service is looked up by the namespace string passed in.
            Log = InstanceManager.Environment[ns].GetLogger<AdViewContainer>();
            Log.Trace("Constructing ad view container");

            // rootGrid and page
            Page = new Page() {
                Name = "AdViewContainerPage",
            };
            MiscUtils.SetZentezaAutomationID(Page);
            constructPage();
            Page.Content = m_rootGrid;
            // Leaving the page is treated as the end of the ad, unless an MRAID expand is in
            // progress.
            Page.Unloaded += MainView_Unloaded;
            // A tap anywhere on the root grid is forwarded to the widget controller through
            // clickToShowCTA.
            m_rootGrid.Tapped += RootGrid_Tapped;

            nsCTA = ns + "_sdk_cta";
            // Ad Client network request manager
            netManager = InstanceManager.Environment[ns].NetworkManager;
            // Receives every completed request from the shared manager; the handler filters on
            // nsCTA.
            netManager.RequestComplete += NetManager_RequestComplete;

            // Devices not reported as mobile get controller key input routed to Handle_KeyInput.
            if (!InstanceManager.Environment[ns].IsMobileDevice)
                addKeyInput(new XboxInput81(ns));

            InstanceManager.Environment[ns].Resuming += AdViewContainer_Resuming;
            InstanceManager.Environment[ns].Suspending += AdViewContainer_Suspending;

            Window.Current.CoreWindow.Activated += CoreWindow_Activated;

            initialized = new TaskCompletionSource<bool>();

            // Created stopped; PlayAd or PauseVideo(false) starts it.
            checkAdViewPositionTimer = new DispatcherTimer();
            checkAdViewPositionTimer.Interval = TimeSpan.FromMilliseconds(500);
            checkAdViewPositionTimer.Tick += CheckAdViewPositionTimer_Tick;
        }

        /// <summary>
        /// The handler is attached before start so no key event raised at start is missed.
        /// </summary>
        private void addKeyInput(IKeyInput input) {
            input.onKeyEvent += Handle_KeyInput;
            input.start();
            keyInputs.Add(input);
        }

        #region handle CoreWindow Activated
        /// <summary>
        /// Does nothing unless a controller is active. Deactivation pauses playback and the timer.
        /// Reactivation recomputes visibility at once, resumes, and then re-applies the current
        /// verdict.
        /// </summary>
        private void CoreWindow_Activated(Windows.UI.Core.CoreWindow sender, Windows.UI.Core.WindowActivatedEventArgs args) {
            try
            {
                Log.Trace("CoreWindow_Activated called! deactive={0}", args.WindowActivationState == CoreWindowActivationState.Deactivated);

                if (this.activeControllerTag != string.Empty)
                {
                    if (args.WindowActivationState == CoreWindowActivationState.Deactivated)
                    {
                        this.PauseVideo(true);
                    }
                    else
                    {
                        // Runs a visibility check now instead of waiting up to 500 ms for the next
                        // tick.
                        this.CheckAdViewPositionTimer_Tick(null, null);
                        this.PauseVideo(false);
                        // force is needed because the flag has not changed, and without it
                        // PauseOrStartVideoBasedOnVisibility would do nothing.
                        this.PauseOrStartVideoBasedOnVisibility(m_isEmbeddedAdMostlyVisible, true);
                    }
                }
            }catch(Exception e)
            {
                Log.Error("CoreWindow_Activated", e);
            }
        }
        #endregion 

        #region handle Application Resume and Suspend
        /// <summary>
        /// Reloads the video's media element on a background task, and only when video is the
        /// active controller. The resuming flag guards against overlapping reloads.
        /// </summary>
        private void AdViewContainer_Resuming(object sender, EventArgs e) {
            try
            {
                Log.Trace("AdViewContainer_Resuming called!");
                if (!resuming) {
                    resuming = true;
                    Task.Run(async () => {
                        try {
                            if (activeControllerTag == VideoViewController.VideoViewControllerTag) {
                                await (viewControllers[VideoViewController.VideoViewControllerTag] as VideoViewController).ReloadMediaElement();
                            }
                        } catch (Exception ex) {
                            Log?.Error(ex.ToString());
                        } finally {
                            // Reset in finally so a failed reload does not block back presses for
                            // good.
                            resuming = false;
                        }
                    });
                }
            }catch(Exception error)
            {
                Log.Error("AdViewContainer_Resuming", error);
            }
        }

        /// <summary>
        /// Only the video controller saves suspend state; other active controllers save nothing
        /// here.
        /// </summary>
        private void AdViewContainer_Suspending(object sender, Windows.ApplicationModel.SuspendingEventArgs e) {
            try
            {
                Log.Trace("AdViewContainer_Suspending called!");
                if (activeControllerTag == VideoViewController.VideoViewControllerTag)
                    (viewControllers[VideoViewController.VideoViewControllerTag] as VideoViewController).SaveSuspendingState();
            }catch(Exception error)
            {
                Log.Error("AdViewContainer_Suspending",error);
            }
        }


        #endregion

        #region public Methods implementation
        /// <summary>
        /// Builds a fresh AdContext for this namespace, registers this container as the mediator's
        /// SDK interface, and stores the config, publisher view and placement. It then creates the
        /// controllers.
        /// </summary>
        public async Task Initialize(AdConfig config, Windows.UI.Xaml.UIElement publisherView, string placement) {
            adContext = new AdContext(this.ns);
            Placement = placement;
            // SDK commands from ad content come back to this object through the mediator.
            // activateViewController sets this to null when the ad ends.
            adContext.APIMediator.SDKInterface = this;
            adContext.AdConfig = config;
            adContext.PublisherView = publisherView;
            m_earlyRewardManager = new EarlyRewardManager(adContext);

            await initializeViewControllers();
        }

        /// <summary>
        /// Each view is inserted at index 0, so afterwards the grid's Children order is widget,
        /// web, video.
        /// </summary>
        private async Task initializeViewControllers() {
            await createViewController(VideoViewController.VideoViewControllerTag);
            await createViewController(WebViewController.WebViewControllerTag);
            await createViewController(WidgetViewController.WidgetViewControllerTag);
            // Unblocks every LoadAdAsync call waiting on initialization.
            initialized.SetResult(true);
        }

        private void RootGrid_Tapped(object sender, TappedRoutedEventArgs e) {
            try
            {
                clickToShowCTA();
            } catch(Exception ex) {
                Log?.Error(ex.ToString());
            }
        }

        /// <summary>
        /// An unload without an MRAID expand marks the ad as ended unexpectedly and activates the
        /// empty tag on a background task. That path raises OnStartEnd(true).
        /// </summary>
        private void MainView_Unloaded(object sender, RoutedEventArgs e) {
            try
            {
                if (!InstanceManager.Environment[ns].MraidExpandResizeController.IsExpanding) {
                    EndUnexpectedly = true;
                    Task.Run(async () => {
                        try
                        {
                            await activateViewController(string.Empty);
                        }
                        catch (Exception ex)
                        {
                            Log?.Error(ex.ToString());
                        }
                    });
                }
            } catch(Exception ex){
                Log?.Error(ex.ToString());
            }
        }

        /// <summary>
        /// This event handler will be called when some thing happen in AdViewController, such as Active or Deactive.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public async Task<bool> adViewController_StateChanged(object sender, ActiveState e) {
            // Keeps statistics in step with controller switches. When the initial controller
            // activates, play starts and the first activation per ad raises OnStartEnd(false).
            // When video deactivates, its length and end position are recorded. When web
            // activates, a postroll_view event is sent; when it deactivates, play ends at the
            // current time. Any exception returns false.
            try
            {
                AdViewController viewController = (AdViewController)sender;
                if (viewController != null)
                {
                    // Fires on every activation of the initial tag, so Replay calls StartPlay
                    // again, but AdPlayFirstTime keeps OnStartEnd to once per ad.
                    if (viewController.Tag() == initControllerTag && e.IsActive())
                    {
                        await adStatistics.StartPlay();
                        if (AdPlayFirstTime)
                        {
                            AdPlayFirstTime = false;
                            OnStartEnd?.Invoke(this, new StartEndEvent(false));
                        }
                    }

                    if (viewController.Tag() == VideoViewController.VideoViewControllerTag)
                    {
                        var videoController = viewController as VideoViewController;
                        if (!e.IsActive())
                        {
                            adStatistics.SetAdDuration(videoController.VideoLength);
                            await adStatistics.EndPlay(videoController.PlayPosition);
                        }
                    }
                    else if (viewController.Tag() == WebViewController.WebViewControllerTag)
                    {
                        if (e.IsActive())
                        {
                            await tpatAsync("postroll_view");
                        }
                        else
                        {
                            await adStatistics.EndPlay(System.DateTime.Now);
                        }
                    }
                }
            } catch(Exception ex) {
                Log?.Error(ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Load the ad bundle into the view controllers.
        /// </summary>
        /// <param name="ad"></param>
        /// <param name="session"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public async Task<bool> LoadAdAsync(AdBundle ad, AdSession session, TimeSpan? timeout = null) {
            // Becomes the doLoadAdAsync result once the UI-thread lambda runs.
            bool result = false;
            await initialized.Task;
            result = true;
            await MiscUtils.ExecuteTaskInUIThreadAsync(async () => {
                // A null timeout becomes 30 seconds. doLoadAdAsync rejects zero or negative
                // values.
                result = await doLoadAdAsync(ad, session, (timeout == null) ? TimeSpan.FromSeconds(30) : timeout.Value);
            }, Log);

            return result;
        }

        /// <summary>
        /// Loads the widget first, then the ad's parts. Video and web: if video loads, web loads in
        /// the background and video starts; if video fails, web is awaited and becomes the start.
        /// Web only: web is awaited and starts. Neither part: the result is the widget's load
        /// result and initControllerTag keeps its earlier value.
        /// </summary>
        private async Task<bool> doLoadAdAsync(AdBundle ad, AdSession session, TimeSpan timeout) {
            if (ad == null || timeout.TotalMilliseconds <= 0) {
                return false;
            }

            Log.Trace("Starting loading Ad {0}", ad.Id);

            setAd(ad);

            // Statistics are recreated per load and bound to the session before any controller is
            // loaded.
            adStatistics = new AdStatistics(ad, this.ns);
            adStatistics.SetSession(session);

            m_earlyRewardManager.SetSession(session);

            adStatistics.SetAdType(ad.AdType);

            // Load other resources async
            bool result = await loadViewController(WidgetViewController.WidgetViewControllerTag, timeout);
            if (ad.IsVideoPartExist()) {
                result = await loadViewController(VideoViewController.VideoViewControllerTag, timeout);
                if (result) {
                    // Not awaited, so viewControllerState for web reads false until its Load
                    // finishes. Until then, stopVideoOrEndAd and reportVideoPlayFinished end the
                    // ad instead of showing the end card.
                    loadViewController(WebViewController.WebViewControllerTag, timeout);
                    initControllerTag = VideoViewController.VideoViewControllerTag;
                } else {
                    result = await loadViewController(WebViewController.WebViewControllerTag, timeout);
                    initControllerTag = WebViewController.WebViewControllerTag;
                }
            } else if(ad.IsWebPartExist()){
                result = await loadViewController(WebViewController.WebViewControllerTag, timeout);
                initControllerTag = WebViewController.WebViewControllerTag;
            }

            return result;
        }

        /// <summary>
        /// A controller that reports it needs a reload is disposed and replaced before Load runs.
        /// Load's result is stored as the tag's state and returned.
        /// </summary>
        private async Task<bool> loadViewController(string viewControllerTag, TimeSpan timeout) {
            if(viewControllers[viewControllerTag].IsNeedReload()) {
                await removeViewController(viewControllerTag);
                await createViewController(viewControllerTag);
            }
            viewControllerState[viewControllerTag] = await viewControllers[viewControllerTag].Load(currentAd, timeout);
            return viewControllerState[viewControllerTag];
        }

        /// <summary>
        /// On the UI thread, removes the view from the grid, detaches the state handler and
        /// disposes the controller. The dictionary key is kept with a null value.
        /// </summary>
        private async Task removeViewController(string tag) {
            await MiscUtils.ExecuteActionInUIThreadAsync(() => {
                var viewController = viewControllers[tag];
                m_rootGrid.Children.Remove(viewController.GetView());
                viewController.ActiveStateChanged -= adViewController_StateChanged;
                viewController.Dispose();
                viewControllers[tag] = null;
            }, Log);
        }

        /// <summary>
        /// Only the three known tags produce a controller. The new controller's state starts as not
        /// loaded.
        /// </summary>
        private async Task createViewController(string tag) {
            await MiscUtils.ExecuteActionInUIThreadAsync(() => {
                AdViewController viewController = null;
                if (tag == WidgetViewController.WidgetViewControllerTag)
                    viewController = new WidgetViewController(adContext);
                else if (tag == VideoViewController.VideoViewControllerTag)
                    viewController = new VideoViewController(adContext);
                else if (tag == WebViewController.WebViewControllerTag)
                    viewController = new WebViewController(adContext);

                viewControllers[tag] = viewController;
                viewControllerState[tag] = false;

                viewController.ActiveStateChanged += adViewController_StateChanged;

                m_rootGrid.Children.Insert(0, viewControllers[tag].GetView());
            }, Log);
        }

        /// <summary>
        /// Activate the view controller with the given tag.
        /// </summary>
        /// <param name="tag"></param>
        /// <returns></returns>
        private async Task<bool> activateViewController(string tag) {
            Log.Trace("Active view with tag: {0}", tag);
            bool result = true;
            // If same activeTag or new tag is not empty and it's not loaded successfully, do nothing
            if (activeControllerTag != tag && (tag == string.Empty || viewControllerState[tag])) {
                await MiscUtils.ExecuteTaskInUIThreadAsync(async () => {
                    if (tag != activeControllerTag && activeControllerTag != string.Empty) {
                        // result is combined with &= so a failed deactivation also prevents the
                        // new controller from activating.
                        result &= await viewControllers[activeControllerTag].Deactivate();
                    }

                    // Computed before activeControllerTag is overwritten. It is true only when
                    // moving from a real tag to the empty one, which is the normal end of the ad.
                    bool needShowVisuals = activeControllerTag != tag && tag == string.Empty;
                    activeControllerTag = tag;
                    // The widget's mode follows the new tag, so this must come after the tag
                    // switch.
                    setWidgetControllerMode(tag, currentAd.AdType);

                    if (activeControllerTag != string.Empty) {
                        // Waits for the controller's completion task before activating it. A false
                        // result there skips activation.
                        result &= await viewControllers[activeControllerTag].GetCompletionTask();
                        if (result) {
                            result = await viewControllers[activeControllerTag].Activate();
                        }
                    }

                    // A failed switch ends the ad the same way as switching to the empty tag. All
                    // of this runs only if OnStartEnd has a subscriber.
                    if (!result || needShowVisuals) {
                        // The delegate is copied so the null check and the invocation use the same
                        // subscriber list.
                        var invokeList = OnStartEnd;
                        if (invokeList != null) {
                            await viewControllers[WidgetViewController.WidgetViewControllerTag].Deactivate();
                            invokeList(this, new StartEndEvent(true));
                            // Detaches this container from the mediator once the ad has ended.
                            adContext.APIMediator.SDKInterface = null;
                        }
                    }
                }, Log);
            } else {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// MRAID ad types set MRAID mode whatever the tag. Otherwise the video tag gives video
        /// mode, and any other tag, including empty, gives end-card mode.
        /// </summary>
        private void setWidgetControllerMode(string tag, string adType) {
            var widgetViewController = viewControllers[WidgetViewController.WidgetViewControllerTag] as WidgetViewController;
            if (adType == "third_party_mraid" || adType == "zenteza_mraid") {
                widgetViewController.setMraidMode();
            } else if (tag == VideoViewController.VideoViewControllerTag) {
                widgetViewController.setVideoMode();
            } else {
                widgetViewController.setEndCardMode();
            }
        }

        /// <summary>
        /// Activates the widget first, starts the visibility timer, then switches to the initial
        /// controller. If nothing loaded and initControllerTag is still empty,
        /// activateViewController sees the same tag and returns false.
        /// </summary>
        public async Task<bool> PlayAd() {
            await MiscUtils.ExecuteTaskInUIThreadAsync(activateWidgetAsync, Log);
            if (!checkAdViewPositionTimer.IsEnabled) { checkAdViewPositionTimer.Start(); }
            return await activateViewController(initControllerTag);
        }

        /// <summary>
        /// Each tick refreshes play statistics. For embedded ads only, it then samples whether the
        /// container is mostly present at the points tested and pauses or resumes on that verdict.
        /// </summary>
        private void CheckAdViewPositionTimer_Tick(object sender, object e)
        {
            try
            {
                UpdateStatsInCaseUserClosesApp();
                // A null AdContainer means a full-screen ad, and no visibility sampling is done.
                if (adContext.AdConfig.AdContainer == null)
                {
                    return;
                }

                // Top-left corner of the container in window coordinates, the origin for the
                // sample grid.
                var viewCoords = adContext.AdConfig.AdContainer.TransformToVisual(Window.Current.Content).TransformPoint(new Point(0, 0));
                int overlap = 0;
                var widthDelta = adContext.AdConfig.AdContainer.ActualWidth / 3;
                var heightDelta = adContext.AdConfig.AdContainer.ActualHeight / 3;

                var root = MiscUtils.GetUIElementParentRoot(adContext.AdConfig.AdContainer);

                // i / 3 is integer division, giving the column, and i % 3 gives the row. For i =
                // 0..8 this yields the centres of a 3x3 grid. In a 300x150 container at (0,0), i =
                // 4 gives (150, 75) and i = 8 gives (250, 125).
                foreach (var p in Enumerable.Range(0, 9).Select(i => new Point(viewCoords.X + widthDelta * (0.5 + i / 3), viewCoords.Y + heightDelta * (0.5 + i % 3))))
                {
                    // A sample point counts when hit-testing from the container's root finds the
                    // container at that point.
                    overlap += VisualTreeHelper.FindElementsInHostCoordinates(p, root).Contains(adContext.AdConfig.AdContainer) ? 1 : 0;
                    // Five of nine points is a majority, so sampling stops as soon as it is
                    // reached.
                    if (overlap >= 5) { break; }
                }
                bool videoIsMostlyVisible = (overlap >= 5);

                PauseOrStartVideoBasedOnVisibility(videoIsMostlyVisible);
            }
            catch (Exception error) {
                Log.Error("CheckAdViewPositionTimer_Tick", error);
            }
        }

        /// <summary>
        /// async void, so callers cannot await it; every exception is caught and logged here. It
        /// updates the duration from the video while video is active, then records continued play
        /// so statistics stay current if the app closes mid-ad.
        /// </summary>
        private async void UpdateStatsInCaseUserClosesApp()
        {
            try
            {
                if (activeControllerTag == VideoViewController.VideoViewControllerTag) {
                    var videoController = viewControllers[VideoViewController.VideoViewControllerTag] as VideoViewController;
                    adStatistics.SetAdDuration(videoController.VideoLength);
                }
                await adStatistics.ContinuePlay();
            }
            catch (Exception ex) {
                Log.Error("UpdateStatsInCaseUserClosesApp", ex);
            }
        }

        /// <summary>
        /// Declines to pause during an MRAID expand. Pausing stops the timer; resuming starts it.
        /// The controller itself is only paused or continued while the ad was last judged visible.
        /// Returns true if anything changed. A controller must be active, because the empty tag is
        /// not a dictionary key.
        /// </summary>
        public bool PauseVideo(bool pause)
        {
            if (pause && InstanceManager.Environment[ns].MraidExpandResizeController.IsExpanding) {
                Log.Info("Not pausing video, because we're expanding...");
                return false;
            }
            bool res = false;
            var viewController = viewControllers[activeControllerTag];
            // null when the controller was removed and not yet re-created.
            if (viewController == null) { return false; }

            if (pause)
            {
                if (checkAdViewPositionTimer.IsEnabled)
                {
                    checkAdViewPositionTimer.Stop();
                    res = true;
                }
                if (m_isEmbeddedAdMostlyVisible)
                {
                    viewController.Pause();
                    res = true;
                }
            }
            else
            {
                if (!checkAdViewPositionTimer.IsEnabled)
                {
                    checkAdViewPositionTimer.Start();
                    res = true;
                }
                if (m_isEmbeddedAdMostlyVisible)
                {
                    viewController.ContinuePlay();
                    res = true;
                }
            }
            return res;
        }

        /// <summary>
        /// Acts only when the verdict flips, unless force is set. For example, with the flag true
        /// and a false verdict it pauses, clears the flag and returns true; another false verdict
        /// on the next tick does nothing and returns false.
        /// </summary>
        public bool PauseOrStartVideoBasedOnVisibility(bool videoIsMostlyVisible, bool force = false) {
            if (activeControllerTag != string.Empty) {
                var viewController = this.viewControllers[activeControllerTag];
                if (viewController == null) { return false; }

                if (!videoIsMostlyVisible) {
                    Log.Info("Stop Video");
                    if (this.m_isEmbeddedAdMostlyVisible || force) {
                        this.m_isEmbeddedAdMostlyVisible = false;
                        viewController.Pause();
                        Log.Info("Stopped Video");
                        return true;
                    }
                } else {
                    Log.Info("Start Video");
                    if (!this.m_isEmbeddedAdMostlyVisible || force) {
                        this.m_isEmbeddedAdMostlyVisible = true;
                        viewController.ContinuePlay();
                        Log.Info("Starting Video");
                        return true;
                    }
                }
            }
            return false;
        }

        #endregion

        /// <summary>
        /// Set the Ad content to Dirty if it's new.
        /// </summary>
        /// <param name="ad"></param>
        private void setAd(AdBundle ad) {
            // Video has been changed, need to be reloaded
            if (currentAd != ad) {
                // The whole block is skipped when the same AdBundle instance is passed again, so
                // reloading that bundle keeps AdPlayFirstTime as it was.
                AdPlayFirstTime = true;
                currentAd = ad;
                if (ad != null) {
                    IsStreaming = ad.IsVideoPartStreaming();

                    // RequestAd must be valid JSON with an object at its root, or parsing throws.
                    JsonObject jsobj = JsonValue.Parse(currentAd.RequestAd).GetObject();
                    String value = null;

                    if (MiscUtils.TryGetNamedValue(jsobj, "callToActionUrl", out value)) {
                        // TryCreate sets the field to null when the value is not an absolute URI.
                        Uri.TryCreate(value, UriKind.Absolute, out ctaURL);
                    }
                    if (MiscUtils.TryGetNamedValue(jsobj, "callToActionDest", out value)) {
                        Uri.TryCreate(value, UriKind.Absolute, out ctaURLResolved);
                    }

                    value = null;

                    // Only non-MRAID, full-screen ads force the configured orientation. The call
                    // goes through the mediator, which Initialize pointed at this container, and
                    // its task is not awaited.
                    if (!(currentAd.IsMraidAd() || adContext.AdConfig.AdContainer != null)) {
                        OrientationProperties opProp = new OrientationProperties();
                        opProp.forceOrientation = adContext.AdConfig.Orientation;
                        adContext.APIMediator.SDKInterface.setOrientationPropertiesAsync(opProp);
                    }
                } else {
                    ctaURL = ctaURLResolved = null;
                }
            }
        }

        #region ISDKCommandInterface Implementation
        /// <summary>
        /// Back presses are ignored while a resume reload is running. Otherwise they become a close
        /// request that carries the Back action.
        /// </summary>
        private async Task processBackPressed() {
            if (!resuming) {
                await (this.RequestCloseWithAction(ClickEvent.Action.Back));
            }
        }
        /// <summary>
        /// Goes through closeAsync(false), so from video it moves to a loaded end card rather than
        /// ending at once. It returns false only when that throws.
        /// </summary>
        internal async Task<bool> ForceClose() {
            try {
                await (closeAsync(false));
            } catch (Exception exp) {
                Log.Error(exp.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only failures of requests in this container's CTA group are logged; everything else is
        /// ignored.
        /// </summary>
        private void NetManager_RequestComplete(object sender, NetworkResult e) {
            try
            {
                if (e.Group == nsCTA && e.Result == NetworkResultStatus.ERROR)
                    Log.Warn("Request fails: " + e.Group + " - " + e.Data);
            }
            catch (Exception ex)
            {
                Log?.Error(ex.ToString());
            }
        }


        private void clickToShowCTA() {
            try
            {
                (viewControllers[WidgetViewController.WidgetViewControllerTag] as WidgetViewController).RootGridTapped();
            } catch(Exception ex)
            {
                Log?.Error(ex.ToString());
            }              
        }

        /// <summary>
        /// CTA and Download open the chosen URL; Replay switches back to video; Mute and UnMute
        /// change the sound setting. Every action, including any not matched here, is reported to
        /// statistics afterwards.
        /// </summary>
        public async Task<bool> actionAsync(ClickEvent.Action action) {
            Log.Trace("button click handled: " + action);

            if (action == ClickEvent.Action.CTA || action == ClickEvent.Action.Download) {
                // Prefers the callToActionDest URI, then the callToActionUrl one, else null.
                Uri openUri = ctaURLResolved != null ? ctaURLResolved : ctaURL != null ? ctaURL : null;

                // Compared before any store rewrite, so the follow-up decision rests on the URI
                // that was chosen. It is also true when both are null.
                bool ctaEqualsResolved = (openUri == ctaURL);
                String productId;
                if (MiscUtils.GetWindowsProductID(ns, openUri, out productId)) {
                    // We got a `ms-windows-store://` or `://itunes.apple.com/*/{id}` URL and they want to go to a product page in the store
                    openUri = new Uri("ms-windows-store://pdp/?ProductId=" + productId);
                }
                if (openUri != null) {
                    // Fire-and-forget: the launch runs in the background and its result is not
                    // awaited.
                    Task.Run(async () => await doOpenUriAsync(openUri, Log));

                    // Callback URL should either go to CTA/CTA destination, or follow it up with this GET
                    if (ctaURL != null && !ctaEqualsResolved && (ctaURL.Scheme == "http" || ctaURL.Scheme == "https")) {
                        Task.Run(async () => await sendCtaRequestAsync());
                    }
                }
            }
            else if (action == ClickEvent.Action.Replay) {
                // Succeeds only if video's state is loaded and video is not already the active
                // controller.
                await (activateViewController(VideoViewController.VideoViewControllerTag));
            } else if (action == ClickEvent.Action.Mute) {
                // SoundEnabled stays in the config for later loads; Muted is applied right away
                // only when video is active.
                adContext.AdConfig.SoundEnabled = false;
                if (activeControllerTag == VideoViewController.VideoViewControllerTag) {
                    (viewControllers[VideoViewController.VideoViewControllerTag] as VideoViewController).Muted = true;
                }
            } else if (action == ClickEvent.Action.UnMute) {
                adContext.AdConfig.SoundEnabled = true;
                if (activeControllerTag == VideoViewController.VideoViewControllerTag) {
                    (viewControllers[VideoViewController.VideoViewControllerTag] as VideoViewController).Muted = false;
                }
            }

            await adStatistics.ReportAction(action);
            return true;
        }

        /// <summary>
        /// From video, moves to the web end card when it has loaded, otherwise ends the ad. From
        /// any other state, it ends the ad.
        /// </summary>
        private async Task stopVideoOrEndAd() {
            string tag = String.Empty;
            if (activeControllerTag == VideoViewController.VideoViewControllerTag) {
                tag = viewControllerState[WebViewController.WebViewControllerTag] ? WebViewController.WebViewControllerTag : String.Empty;
            }
            await (activateViewController(tag));
        }

        /// <summary>
        /// forceClose skips the end card and ends the ad directly.
        /// </summary>
        public async Task<bool> closeAsync(bool forceClose) {
            if (forceClose) {
                await (activateViewController(String.Empty));
            } else {
                await stopVideoOrEndAd();
            }
            return true;
        }

        /// <summary>
        /// Receive the message about error and return the play to SDK.
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        public async Task<bool> errorAsync(string errorMessage) {
            // Records the error when statistics exist and then ends the ad. It always returns
            // true.
            Log.Error("Receive MRAID Error Message: {0}", errorMessage);
            if (adStatistics != null) {
                adStatistics.ReportError(errorMessage);
            }
            await activateViewController(String.Empty);
            return true;
        }

        /// <summary>
        /// Open the url for CTA.
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public async Task<bool> openAsync(string url) {
            // The string is unescaped before the Uri is built. A string that is not an absolute
            // URI makes the Uri constructor throw.
            var openUri = new Uri(Uri.UnescapeDataString(url));
            String productId;
            if (MiscUtils.GetWindowsProductID(ns, openUri, out productId)) {
                // We got a `ms-windows-store://` or `://itunes.apple.com/*/{id}` URL and they want to go to a product page in the store
                openUri = new Uri("ms-windows-store://pdp/?ProductId=" + productId);
            }
            return await AdViewContainer.doOpenUriAsync(openUri, Log);
        }

        /// <summary>
        /// Open the privacy policy URL
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public async Task<bool> openPrivacyAsync(string url) {
            // A null URL falls back to a fixed default privacy page.
            if (url == null)
                url = "https://www.privacy-policy.example/privacy/";
            return await AdViewContainer.doOpenUriAsync(new Uri(Uri.UnescapeDataString(url)), Log);
        }


        /// <summary>
        /// Do the real jump action and log the error when got failure.
        /// </summary>
        /// <param name="openUri"></param>
        /// <param name="log"></param>
        /// <returns>Whether the URI was launched.</returns>
        private static async Task<bool> doOpenUriAsync(Uri openUri, IDiagnosticLog log) {
            // Launches on the UI thread. A launch exception is logged and leaves the result false.
            bool launched = false;
            await MiscUtils.ExecuteTaskInUIThreadAsync(async () => {
                try {
                    launched = await Launcher.LaunchUriAsync(openUri);
                } catch (Exception e) {
                    log.Error("Meet Error when open URI : {0}", e.ToString());
                }
            }, log);

            return launched;
        }

        /// <summary>
        /// Deal with the 'action' from MRAID API.
        /// </summary>
        /// <param name="actionString"></param>
        /// <returns></returns>
        public async Task<bool> userInteraction(string actionString) {
            // Reports with an empty value and the flag set to true, unlike actionWithValue.
            return await adStatistics.ReportUserInteraction(actionString, string.Empty, true);
        }

        public async Task<bool> actionWithValue(string actionString, string valueString) {
            // The early reward manager sees MRAID progress before it is reported to statistics.
            m_earlyRewardManager.updateMraidVideoProgress(actionString, valueString);
            return await adStatistics.ReportUserInteraction(actionString, valueString, false);
        }

        public async Task<bool> tpatAsync(string name) {
            return await adStatistics.ReportTPAT(name);
        }

        /// <summary>
        /// "invisible" and "gone" hide the close button. "visible" and any other value, including
        /// null, show it.
        /// </summary>
        public async Task<bool> useCustomCloseAsync(string value) {
            var widgetViewController = viewControllers[WidgetViewController.WidgetViewControllerTag] as WidgetViewController;
            await MiscUtils.ExecuteActionInUIThreadAsync(() => {
                switch (value) {
                    case "invisible":
                    case "gone":
                        widgetViewController.ChangeCloseButtonStatus(false);
                        break;
                    case "visible":
                    default:
                        widgetViewController.ChangeCloseButtonStatus(true);
                        break;
                }
            }, Log);
            return true;
        }

        /// <summary>
        /// Only "true" hides the built-in privacy button; every other value shows it.
        /// </summary>
        public async Task<bool> useCustomPrivacyAsync(string value) {
            var widgetViewController = viewControllers[WidgetViewController.WidgetViewControllerTag] as WidgetViewController;
            await MiscUtils.ExecuteActionInUIThreadAsync(() => {
                switch (value) {
                    case "true":
                        widgetViewController.ChangePrivacyButtonStatus(false);
                        break;
                    default:
                    case "false":
                    case "undefined":
                        widgetViewController.ChangePrivacyButtonStatus(true);
                        break;
                }
            }, Log);
            return true;
        }

        /// <summary>
        /// For MRAID ads the content is told first, and a false reply stops the transition.
        /// Otherwise it moves to the web end card when loaded, or ends the ad.
        /// </summary>
        public async Task<bool> reportVideoPlayFinished() {
            Log.Info("Get video play finished event.");
            bool result = true;
            if (currentAd.IsMraidAd()) {
                result = await adContext.APIMediator.JSInterface.fireVideoCompleteEvent();
            }
            if (result) {
                await MiscUtils.ExecuteTaskInUIThreadAsync(async () => {
                    result = await activateViewController(viewControllerState[WebViewController.WebViewControllerTag] ? WebViewController.WebViewControllerTag : String.Empty);
                }, Log);
            }
            return result;
        }

        public async Task<bool> reportVideoPlayProgress(double progress, double percentComplete) {
            // The early reward manager gets the percentage; the widget gets the raw progress value
            // on the UI thread.
            m_earlyRewardManager.updateLegacyVideoProgress(percentComplete);
            await MiscUtils.ExecuteActionInUIThreadAsync(() => {
                videoPlayedSeconds = progress;
                var widgetViewController = viewControllers[WidgetViewController.WidgetViewControllerTag] as WidgetViewController;
                widgetViewController?.UpdateVideoProgress(progress);
            }, Log);

            return true;
        }

        /// <summary>
        /// Report the action if needed and request closing the active view.
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        public async Task<bool> RequestCloseWithAction(ClickEvent.Action action) {
            // Only acts while a controller is active. Actions other than Close, such as Back, go
            // through actionAsync first so they are reported and handled. The active controller's
            // RequestClose then decides how to close, and any exception returns false.
            if (activeControllerTag != String.Empty) {
                try {
                    if (action != ClickEvent.Action.Close) {
                        await (actionAsync(action));
                    }

                    await (viewControllers[activeControllerTag].RequestClose());
                } catch (Exception e) {
                    Log?.Error(e.ToString());
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Portrait maps to portrait only, Landscape to both landscape directions, and AutoRotate
        /// to None, which means no preference. Any other value leaves the preferences unchanged.
        /// </summary>
        public async Task<bool> setOrientationPropertiesAsync(OrientationProperties properties) {
            await MiscUtils.ExecuteActionInUIThreadAsync(() => {
                switch (properties.forceOrientation) {
                    case OrientationSetting.Portrait:
                        Windows.Graphics.Display.DisplayInformation.AutoRotationPreferences = Windows.Graphics.Display.DisplayOrientations.Portrait;
                        break;
                    case OrientationSetting.Landscape:
                        Windows.Graphics.Display.DisplayInformation.AutoRotationPreferences = Windows.Graphics.Display.DisplayOrientations.Landscape | Windows.Graphics.Display.DisplayOrientations.LandscapeFlipped;
                        break;
                    case OrientationSetting.AutoRotate:
                        Windows.Graphics.Display.DisplayInformation.AutoRotationPreferences = Windows.Graphics.Display.DisplayOrientations.None;
                        break;
                }
            }, Log);

            return true;
        }

        /// <summary>
        /// Reads the widget's close-button state on the UI thread and returns it once that
        /// finishes.
        /// </summary>
        public async Task<bool> isCloseBtnEnabledInWidgetView() {
            var isCloseEnabled = false;
            await MiscUtils.ExecuteActionInUIThreadAsync(() => {
                var viewController = viewControllers[WidgetViewController.WidgetViewControllerTag] as WidgetViewController;
                isCloseEnabled = viewController.isCloseEnabled();
            }, Log);
            return isCloseEnabled;
        }

        public async Task<bool> isFullVideoClickableInWidgetView() {
            var isVideoFullyClickable = false;
            await MiscUtils.ExecuteActionInUIThreadAsync(() => {
                var viewController = viewControllers[WidgetViewController.WidgetViewControllerTag] as WidgetViewController;
                isVideoFullyClickable = viewController.IsFullVideoClickable();
            }, Log);
            return isVideoFullyClickable;
        }

        /// <summary>
        /// Keys go to the video handler while video is active. In every other state, including when
        /// nothing is active, they go to the end-card handler.
        /// </summary>
        private void Handle_KeyInput(object sender, KeyInputEvent e) {
            try
            {
                if (activeControllerTag == VideoViewController.VideoViewControllerTag) {
                    handleVideoKeyinput(e.Key);
                } else {
                    handleEndcardKeyinput(e.Key);
                }
            }
            catch (Exception ex)
            {
                Log?.Error(ex.ToString());
            }
        }

        /// <summary>
        /// B acts as back or close; every other key goes to the web controller.
        /// </summary>
        private void handleEndcardKeyinput(int key) {
            if (key == KeyInputEvent.VK_B) {
                processBackPressed(); // Any backPress is same to a close.
            } else {
                var webViewController = viewControllers[WebViewController.WebViewControllerTag] as WebViewController;
                webViewController.HandleKeyEvent(key);
            }
        }

        /// <summary>
        /// A pending dialog takes the key first.
        /// </summary>
        private void handleVideoKeyinput(int key) {
            if (handleKeyForDialog(key)) {
                return;
            }

            if (key == KeyInputEvent.VK_B) {
                processBackPressed(); // Any backPress is same to a close.
            } else {
                clickToShowCTA();
            }
        }

        /// <summary>
        /// While a dialog is pending, every key is consumed, but only A or B set a result and
        /// cancel it.
        /// </summary>
        private bool handleKeyForDialog(int key) {
            if (CancelDialogSource != null) {
                switch (key) {
                    case KeyInputEvent.VK_A:
                        DialogResult = 2;
                        CancelDialogSource.Cancel();
                        break;
                    case KeyInputEvent.VK_B:
                        DialogResult = 1;
                        CancelDialogSource.Cancel();
                        break;
                }
                return true;
            }
            return false;
        }


        /// <summary>
        /// MRAID API has event for end event, so we have to inform the ad-play after that event received. 
        /// </summary>
        /// <returns></returns>
        public bool mraidSuccessfulView() {
            // Marks early reward and view completion when MRAID content reports a full view.
            m_earlyRewardManager.MraidAdCompleted();
            adStatistics.MarkAdViewCompleted();
            return true;
        }

        /// <summary>
        /// Each of the NotSupportedException members throws as soon as it is called, not from a
        /// returned task.
        /// </summary>
        public Task<bool> playHTML5VideoAsync(string selector) {
            throw new NotSupportedException();
        }

        /// <summary>
        /// A null or empty URL is a no-op that returns true. Otherwise the bundle's video part is
        /// replaced and reloaded with a 5-second timeout, then activated if the load succeeded.
        /// </summary>
        public async Task<bool> playVideoAsync(string url, string captionUrl) {
            var result = true;
            if (url == null || url == String.Empty)
                return result;

            // overwrite the endcard playing video with new video's URL
            // this will cause playing back the new video.
            // general scenario: CTA -> Endcard -> replay button -> new video.
            // but not for mraid.
            currentAd.PartsReady["video"] = url;

            result = await this.loadViewController(VideoViewController.VideoViewControllerTag, TimeSpan.FromSeconds(5));
            if (result)
                result = await this.activateViewController(VideoViewController.VideoViewControllerTag);

            return result;
        }

        public Task<bool> resizeAsync(ResizeProperties properties) {
            throw new NotSupportedException();
        }

        public Task<bool> storePictureAsync(string url) {
            throw new NotSupportedException();
        }

        public Task<bool> createCalendarEventAsync() {
            throw new NotSupportedException();
        }

        public Task<bool> expandAsync(ExpandProperties properties) {
            throw new NotSupportedException();
        }

        /// <summary>
        /// "opted_in" records consent. Every other value, including unknown ones, is logged and
        /// recorded as denied.
        /// </summary>
        public async Task<bool> setGdprConsent(string mraidMessage)
        {
            switch (mraidMessage) {
                case "opted_in":
                    InstanceManager.Environment[ns].GDPRManager.UpdateConsentStatusByModalDialog(DraleRel.shared.Models.Compliance.ZentezaConsentStatusInternal.ZentezaConsentAccepted);
                    break;
                case "opted_out":
                    InstanceManager.Environment[ns].GDPRManager.UpdateConsentStatusByModalDialog(DraleRel.shared.Models.Compliance.ZentezaConsentStatusInternal.ZentezaConsentDenied);
                    break;
                default:
                    Log.Debug(String.Format("Bad GDPR Consent value: {0}", mraidMessage));
                    InstanceManager.Environment[ns].GDPRManager.UpdateConsentStatusByModalDialog(DraleRel.shared.Models.Compliance.ZentezaConsentStatusInternal.ZentezaConsentDenied);
                    break;
            }

            return await Task.Run(() => { return true; });

        }

        /// <summary>
        /// Centres the root grid and clamps the size to the window bounds. For example, asking for
        /// width 2000 in a 1280-wide window gives width 1280.
        /// </summary>
        public void SetAdDimensions(int width, int height) {
            m_rootGrid.HorizontalAlignment = HorizontalAlignment.Center;
            m_rootGrid.VerticalAlignment = VerticalAlignment.Center;
            Windows.Foundation.Rect screenBounds = Window.Current.Bounds;
            if (width > screenBounds.Width) {
                Log.Warn(String.Format("Can't expand to width {0} because page is only {1} wide.", width, screenBounds.Width));
                width = (int)screenBounds.Width;
            }
            if (height > screenBounds.Height) {
                Log.Warn(String.Format("Can't expand to height {0} because page is only {1} high.", height, screenBounds.Height));
                height = (int)screenBounds.Height;
            }
            m_rootGrid.Width = width;
            m_rootGrid.Height = height;
        }
        #endregion

        /// <summary>
        /// Activation result of the widget is not checked.
        /// </summary>
        private async Task activateWidgetAsync() {
            await viewControllers[WidgetViewController.WidgetViewControllerTag].Activate();
        }

        /// <summary>
        /// Sends a GET to the callToActionUrl with the platform user agent and 5 retries. The nsCTA
        /// group lets NetManager_RequestComplete log its failures.
        /// </summary>
        private async Task sendCtaRequestAsync() {
            var env = InstanceManager.Environment[this.ns];
            var request = env.SetPlatformUserAgent(env.NetworkRequest);
            request.Url = ctaURL.ToString();
            request.RetryCount = 5;
            request.Group = this.nsCTA;
            await this.netManager.AddRequestAsync(request);
        }

        /// <summary>
        /// Keys are copied with ToList because removeViewController writes to the dictionary during
        /// the loop. Afterwards every key remains, with a null value.
        /// </summary>
        private async Task removeAllViewControllers() {
            foreach (var tag in viewControllers.Keys.ToList()) {
                await removeViewController(tag);
            }
        }
    }
}
