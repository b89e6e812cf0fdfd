/*
 * Builds and drives a button overlay (close, privacy icon with an expandable label,
 * call-to-action, mute) that sits over an ad, and switches its layout and button states among
 * video, end card and MRAID modes. The constructor builds the element tree once through createView
 * and constructPage, wires the click handlers, reads the incentivized and sound settings from the
 * ad config, and starts the page collapsed. Load reads close thresholds and call-to-action
 * settings from the ad's request JSON, and UpdateVideoProgress later uses them to fade in the
 * call-to-action and close buttons. A per-element enabled flag in buttonTapEnabled is written by
 * both state helpers and read by every tap handler before it acts, so a visible but disabled
 * button ignores clicks.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Data.Json;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using DraleRel.utils;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.CompilerServices;
using Windows.UI.Xaml.Input;

namespace DraleRel.adplay
{
    class WidgetViewController : AdViewController
    {
        /// <summary>
        /// Value returned by Tag() to identify this controller.
        /// </summary>
        public static string WidgetViewControllerTag = "WidgetViewController";

        #region resources
        /// <summary>
        /// Opacity given to an element that is visible but flagged as not enabled; both state
        /// helpers use it.
        /// </summary>
        private static double disabledOpacity = 0.5;
        /// <summary>
        /// Each instance decodes these images from embedded base64 resources; the Muted setter
        /// swaps between the two mute images.
        /// </summary>
        Windows.UI.Xaml.Media.Imaging.BitmapImage im_close = MiscUtils.LoadImageFromBase64(Resources.vg_close);
        Windows.UI.Xaml.Media.Imaging.BitmapImage im_cta = MiscUtils.LoadImageFromBase64(Resources.CtaButtonImage);
        Windows.UI.Xaml.Media.Imaging.BitmapImage im_mute_off = MiscUtils.LoadImageFromBase64(Resources.vg_mute_off);
        Windows.UI.Xaml.Media.Imaging.BitmapImage im_mute_on = MiscUtils.LoadImageFromBase64(Resources.vg_mute_on);
        Windows.UI.Xaml.Media.Imaging.BitmapImage im_privacy = MiscUtils.LoadImageFromBase64(Resources.vg_privacy);
        #endregion
        #region views
        private Windows.UI.Xaml.Controls.Image vg_close;
        private Windows.UI.Xaml.Controls.Button closeBtn;
        private Windows.UI.Xaml.Controls.Image vg_cta;
        private Windows.UI.Xaml.Controls.Button ctaBtn;
        private Windows.UI.Xaml.Controls.Image vg_mute;
        private Windows.UI.Xaml.Controls.Button muteBtn;
        private Windows.UI.Xaml.Controls.Grid privacyText;
        private Windows.UI.Xaml.Controls.Image vg_privacy;
        private Windows.UI.Xaml.Controls.Button privacyBtn;
        /// <summary>
        /// Horizontal row holding privacyText and privacyBtn; its child order decides which side of
        /// the icon the label appears on, and setMraidMode and setVideoMode reorder it.
        /// </summary>
        private Windows.UI.Xaml.Controls.StackPanel vg_privacy_group;
        private Windows.UI.Xaml.Controls.Grid rootGrid;
        private Windows.UI.Xaml.Controls.Page page;
        #endregion
        #region setting
        /// <summary>
        /// Copied from AdConfig.Incentivized in createView; UpdateVideoProgress uses it to choose
        /// between the two close thresholds below.
        /// </summary>
        private bool incentivized;
        /// <summary>
        /// Progress thresholds compared with the value passed to UpdateVideoProgress; at the
        /// default 0 the close button appears on the first progress update.
        /// </summary>
        double showClose = 0;
        double showCloseIncentivized = 0;
        /// <summary>
        /// Starts true and ctaClickArea starts 0; Load may overwrite both, and it leaves them
        /// unchanged when the ad JSON has no cta_overlay object.
        /// </summary>
        bool ctaEnabled = true;
        double ctaClickArea = 0;  
        private enum Mode { VideoMode, EndcardMode, MraidMode, }
        /// <summary>
        /// Remembered so that applyMraidButtonStates can reapply the latest requested close and
        /// privacy states after setMraidMode's delay.
        /// </summary>
        bool mraidShowPrivacy = false;
        bool mraidShowClose = true;
        #endregion
        #region runtime vars
        bool m_muted;
        /// <summary>
        /// Assigned only after createView returns, so the code createView runs must not depend on
        /// it.
        /// </summary>
        private IDiagnosticLog Log;
        /// <summary>
        /// RootGridTapped and UpdateVideoProgress act only while this is VideoMode.
        /// </summary>
        private Mode mode = Mode.VideoMode;
        #endregion
        public WidgetViewController(AdContext adContext) : base(adContext)
        {
            // createView runs before Log is assigned and reads the ad config through
            // getAdContext().
            createView();
            Log = InstanceManager.Environment[adContext.Namespace].GetLogger<WidgetViewController>();
        }

        /// <summary>
        /// Lays out four corners of a grid: close top-left, privacy group top-right, call-to-action
        /// bottom-left, mute bottom-right (setMraidMode swaps the top two sides). Each button is 44
        /// px square and holds a 32 px image.
        /// </summary>
        private void constructPage()
        {
            rootGrid = new Grid();
            rootGrid.Name = "rootGridWidgetViewController";
            MiscUtils.SetZentezaAutomationID(rootGrid);

            const int btnSize = 44;
            const int imgSize = 32;

            // Starts invisible and not tappable; it becomes visible only through
            // UpdateVideoProgress or the MRAID state calls. The tab order across the buttons is
            // privacy 1, close 2, call-to-action 3, mute 4.
            closeBtn = new Button
            {
                Name = "vg_close",
                HorizontalAlignment = HorizontalAlignment.Left,
                Height = btnSize,
                VerticalAlignment = VerticalAlignment.Top,
                Width = btnSize,
                MinWidth = btnSize,
                Margin = new Thickness(5, 5, 0, 0),
                IsTapEnabled = false,
                Opacity = 0,
                TabIndex = 2,
            };
            MiscUtils.SetZentezaAutomationID(closeBtn);

            vg_close = new Image
            {
                Source = im_close,
                Width = imgSize,
                Height = imgSize
            };
            setButtonImage(closeBtn, vg_close);
            rootGrid.Children.Add(closeBtn);

            vg_privacy_group = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Orientation = Orientation.Horizontal,
            };

            {
                // Half-transparent black label that starts at opacity 0; the first click on the
                // privacy icon fades it in.
                privacyText = new Grid
                {
                    Background = new SolidColorBrush
                    (
                        Color.FromArgb(0x7f, 0x00, 0x00, 0x00)
                    ),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Name = "privacyText",
                    Opacity = 0
                };
                MiscUtils.SetZentezaAutomationID(privacyText);

                privacyText.Children.Add(new TextBlock
                {
                    HorizontalAlignment = HorizontalAlignment.Right,
                    TextWrapping = TextWrapping.Wrap,
                    Text = "PRIVACY",
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = new SolidColorBrush(Colors.White),
                    Margin = new Thickness(5, 0, 5, 0)
                });

                vg_privacy_group.Children.Add(privacyText);
            }

            // Added to the group after privacyText, so in the right-aligned video layout the label
            // sits to the left of the icon.
            privacyBtn = new Button
            {
                Name = "vg_privacy",
                HorizontalAlignment = HorizontalAlignment.Right,
                Height = btnSize,
                VerticalAlignment = VerticalAlignment.Top,
                Width = btnSize,
                MinWidth = btnSize,
                Margin = new Thickness(0, 5, 5, 0),
                TabIndex = 1,
            };
            MiscUtils.SetZentezaAutomationID(privacyBtn);

            vg_privacy = new Image
            {
                Source = im_privacy,
                Width = imgSize,
                Height = imgSize
            };
            setButtonImage(privacyBtn, vg_privacy);
            vg_privacy_group.Children.Add(privacyBtn);

            rootGrid.Children.Add(vg_privacy_group);

            ctaBtn = new Button
            {
                Name = "vg_cta",
                HorizontalAlignment = HorizontalAlignment.Left,
                Height = btnSize,
                VerticalAlignment = VerticalAlignment.Bottom,
                Width = btnSize,
                MinWidth = btnSize,
                Margin = new Thickness(5, 0, 0, 5),
                IsTapEnabled = false,
                TabIndex = 3,
                Opacity = 0,
            };
            MiscUtils.SetZentezaAutomationID(ctaBtn);

            vg_cta = new Image
            {
                Source = im_cta,
                Width = imgSize,
                Height = imgSize
            };
            setButtonImage(ctaBtn, vg_cta);
            rootGrid.Children.Add(ctaBtn);

            // muteBtn sets no Opacity and so starts fully visible.
            muteBtn = new Button
            {
                Name = "vg_mute",
                HorizontalAlignment = HorizontalAlignment.Right,
                Height = btnSize,
                Width = btnSize,
                MinWidth = btnSize,
                VerticalAlignment = VerticalAlignment.Bottom,
                TabIndex = 4,
                Margin = new Thickness(0, 0, 5, 5),
            };
            MiscUtils.SetZentezaAutomationID(muteBtn);

            {
                // No Source is set here; the Muted assignment in createView picks the icon.
                vg_mute = new Image
                {
                    Width = imgSize,
                    Height = imgSize
                };
                setButtonImage(muteBtn, vg_mute);
                rootGrid.Children.Add(muteBtn);
            }
        }

        /// <summary>
        /// Gives the button its own style with a transparent background, no border and padding 1,
        /// so that only the image shows; the string values are converted by XAML into a Thickness.
        /// </summary>
        private void setButtonImage(Button btn, Image img)
        {
            Style mystyle = new Style(typeof(Button));
            mystyle.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Colors.Transparent)));
            mystyle.Setters.Add(new Setter(Control.BorderThicknessProperty, "0"));
            mystyle.Setters.Add(new Setter(Control.PaddingProperty, "1"));
            btn.Style = mystyle;
            btn.Content = img;
        }

        /// <summary>
        /// constructPage must run before anything below, because page.Content, showMute, the
        /// handler wiring and the Muted setter all touch the elements it creates. Z-index 3 places
        /// the page above siblings with a lower z-index when it sits in a Canvas.
        /// </summary>
        private void createView()
        {
            page = new Page();
            page.Name = "WidgetViewControllerPage";
            MiscUtils.SetZentezaAutomationID(page);
            Canvas.SetZIndex(page, 3);

            constructPage();

            page.Content = rootGrid;

            // Records muteBtn as enabled. Because the button is already at opacity 1 but has no
            // flag yet, ChangeButtonState takes its "displayed, becoming enabled" branch and
            // animates from 1 to 1.
            showMute();

            closeBtn.Click += vg_close_Tapped;
            privacyText.Tapped += privacyText_Tapped;
            privacyBtn.Click += vg_privacy_Tapped;
            ctaBtn.Click += vg_cta_Tapped;
            muteBtn.Click += vg_mute_Tapped;
      

            incentivized = getAdContext().AdConfig.Incentivized;
            // The setter only picks the icon; no mute or unmute event is reported here.
            Muted = !getAdContext().AdConfig.SoundEnabled;

            // The page stays collapsed until show() or setVideoMode / setMraidMode makes it
            // visible.
            hide();
        }


        /// <summary>
        /// A null ad sets the defaults: close appears at once, call-to-action enabled, whole video
        /// clickable. Otherwise the settings come from the ad's RequestAd JSON. The method always
        /// returns true.
        /// </summary>
        async public override Task<bool> Load(AdBundle ad, TimeSpan timeout)
        {
            if (ad == null)
            {
                showClose = 0;
                showCloseIncentivized = 0;
                ctaEnabled = true;
                ctaClickArea = 1;
            }
            else
            {
                JsonObject jo = (Windows.Data.Json.JsonValue.Parse(ad.RequestAd)).GetObject();
                MiscUtils.TryGetNamedValue(jo, "showClose", out showClose, 0d);
                MiscUtils.TryGetNamedValue(jo, "showCloseIncentivized", out showCloseIncentivized, 0d);
                JsonObject overlay;
                if (MiscUtils.TryGetNamedValue(jo, "cta_overlay", out overlay, null))
                {
                    // Inside cta_overlay, a missing "enabled" means disabled and a missing
                    // "click_area" means 1.
                    MiscUtils.TryGetNamedValue(overlay, "enabled", out ctaEnabled, false);
                    MiscUtils.TryGetNamedValue(overlay, "click_area", out ctaClickArea, 1d);
                    // A call-to-action with no clickable area is inconsistent, so it is switched
                    // off; for example enabled true with click_area 0 leaves ctaEnabled false.
                    if (ctaEnabled && ctaClickArea <= 0)
                    {
                        Log?.Error($"Cta is shown and video click (cta_area) is not enabled.  Server should never send us this. Click Area: {ctaClickArea}.  Fixing up...");
                        ctaEnabled = false;
                    }
                }

                // Only an http or https video location sets isHttpContentUrl; with no "video"
                // part, or any other scheme, the call-to-action check below is skipped.
                string videoLocation = ad.PartsReady.ContainsKey("video") ? ad.PartsReady["video"] : null;
                bool isHttpContentUrl = false;
                if (videoLocation != null)
                {
                    var contentUri = new Uri(videoLocation);
                    isHttpContentUrl = contentUri.Scheme == "http" || contentUri.Scheme == "https";
                }

                String cta_url = null;
                String cta_dest = null;
                MiscUtils.TryGetNamedValue(jo, "callToActionUrl", out cta_url, null);
                MiscUtils.TryGetNamedValue(jo, "callToActionDest", out cta_dest, null);

                // For streamed video, the call-to-action is kept only if callToActionUrl or
                // callToActionDest passes isValidUrl; for local video ctaEnabled is left as it is.
                if (ctaEnabled && isHttpContentUrl && !MiscUtils.isValidUrl(cta_url) && !MiscUtils.isValidUrl(cta_dest))
                {
                    ctaEnabled = false;
                }
            }
            return true;
        }

        public void setMraidMode()
        {
            // Log is used directly here, so this must not be called before the constructor
            // finishes.
            Log.Info("setMraidMode showClose: {0}, showPrivacy: {1}", mraidShowClose, mraidShowPrivacy);

            // Hides the call-to-action, mute and label, then mirrors the top row so close is on
            // the right and the privacy group is on the left.
            mode = Mode.MraidMode;
            page.Visibility = Windows.UI.Xaml.Visibility.Visible;
            ChangeButtonStateNoAnimation(ctaBtn, false, false);
            ChangeButtonStateNoAnimation(muteBtn, false, false);
            ChangeButtonStateNoAnimation(privacyText, false, false);
            closeBtn.HorizontalAlignment = HorizontalAlignment.Right;
            vg_privacy_group.HorizontalAlignment = HorizontalAlignment.Left;
            vg_privacy_group.Children.Remove(privacyBtn);
            // Index 0 puts the icon before the label, so the label opens to the icon's right.
            vg_privacy_group.Children.Insert(0, privacyBtn);

            // After one second the stored mraidShow* flags are applied on the UI thread, where
            // XAML elements must be changed. ChangeCloseButtonStatus or ChangePrivacyButtonStatus
            // calls made during that second take effect at once and are then reapplied from the
            // same flags.
            Task.Run(async () => {
                await Task.Delay(TimeSpan.FromSeconds(1));
                await MiscUtils.ExecuteActionInUIThreadAsync(() =>
                {
                    applyMraidButtonStates();
                }, Log);
            });  
        }

        private void applyMraidButtonStates()
        {
            // Null check before touching the buttons, since this runs later from the delayed task.
            if (closeBtn != null && privacyBtn != null)
            {
                ChangeButtonStateNoAnimation(closeBtn, mraidShowClose, mraidShowClose);
                ChangeButtonStateNoAnimation(privacyBtn, mraidShowPrivacy, mraidShowPrivacy);
            }
        }

        /// <summary>
        /// The mute and privacy icons become visible and enabled, and the call-to-action and label
        /// are hidden. Close is dropped straight to opacity 0 without changing its flag, which lets
        /// UpdateVideoProgress fade it in again once the threshold is reached.
        /// </summary>
        public void setVideoMode()
        {
            mode = Mode.VideoMode;
            page.Visibility = Windows.UI.Xaml.Visibility.Visible;
            ChangeButtonStateNoAnimation(muteBtn, true, true);
            ChangeButtonStateNoAnimation(ctaBtn, false, false);
            ChangeButtonStateNoAnimation(privacyText, false, false);
            ChangeButtonStateNoAnimation(privacyBtn, true, true);
            closeBtn.Opacity = 0;
            closeBtn.HorizontalAlignment = HorizontalAlignment.Left;
            vg_privacy_group.HorizontalAlignment = HorizontalAlignment.Right;
            vg_privacy_group.Children.Remove(privacyBtn);
            // Index 1 (after privacyText) restores constructPage's order of label then icon.
            vg_privacy_group.Children.Insert(1, privacyBtn);
        }

        public void setEndCardMode()
        {
            mode = Mode.EndcardMode;
            // Collapses the page and hides and disables all five overlay elements.
            page.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
            ChangeButtonStateNoAnimation(muteBtn, false, false);
            ChangeButtonStateNoAnimation(ctaBtn, false, false);
            ChangeButtonStateNoAnimation(closeBtn, false, false);
            ChangeButtonStateNoAnimation(privacyBtn, false, false);
            ChangeButtonStateNoAnimation(privacyText, false, false);
        }

        /// <summary>
        /// show() and hide() change only page visibility and leave button states as they are.
        /// </summary>
        protected override void show()
        {
            page.Visibility = Windows.UI.Xaml.Visibility.Visible;
        }
        protected override void hide()
        {
            page.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
        }

        /// <summary>
        /// Page tapping is switched on and off on its own, separate from each button's state.
        /// </summary>
        protected override bool activateView()
        {
            page.IsTapEnabled = true;
            return true;
        }

        protected override bool deactivateView()
        {
            page.IsTapEnabled = false;
            return true;
        }

        public override UIElement GetView()
        {
            return page;
        }

        public override string Tag()
        {
            return WidgetViewControllerTag;
        }

        public override bool IsNeedReload()
        {
            return false;
        }

        public override Task<bool> GetCompletionTask()
        {
            //this controller is not timed
            return null;
        }

        #region tapDidMove


        /// <summary>
        /// Called from outside for a tap on the video surface; in video mode it reveals the
        /// call-to-action when that is enabled. When the button is already shown, ChangeButtonState
        /// returns early.
        /// </summary>
        public void RootGridTapped()
        {
            if (mode == Mode.VideoMode)
            {
                if (ctaEnabled)
                {
                	showCTA();
                }
            }
        }

        /// <summary>
        /// True for any click_area above zero, including the default 1 used when Load gets a null
        /// ad.
        /// </summary>
        internal bool IsFullVideoClickable()
        {
            return ctaClickArea > 0;
        }

        /// <summary>
        /// Stores the flag for setMraidMode's delayed reapply and applies it now: true shows the
        /// icon fully enabled, false hides and disables it.
        /// </summary>
        public void ChangePrivacyButtonStatus(bool show)
        {
            mraidShowPrivacy = show;
            ChangeButtonStateNoAnimation(privacyBtn, show, show);
        }

        public void ChangeCloseButtonStatus(bool show)
        {
            mraidShowClose = show;
            ChangeButtonStateNoAnimation(closeBtn, show, show);
        }



        #region btn animation
        private void showCTA()
        {
            ChangeButtonState(ctaBtn, true, true);
        }


        /// <summary>
        /// Passes animated false, so the opacity jumps straight to 0.
        /// </summary>
        private void hidePrivacy()
        {
            ChangeButtonState(privacyBtn, false, false, false); // no animation
        }
        private void showMute()
        {
            ChangeButtonState(muteBtn, true, true);
        }

        private void hidePrivacyText()
        {
            ChangeButtonState(privacyText, false, false);
        }
        private void showPrivacyText()
        {
            ChangeButtonState(privacyText, true, true);
        }

        #endregion
        /// <summary>
        /// The setter updates only the field and the icon; mute and unmute are reported to the SDK
        /// by vg_mute_Tapped.
        /// </summary>
        public bool Muted
        {

            get { return m_muted; }
            set
            {
                m_muted = value;
                if (m_muted)
                {
                    vg_mute.Source = im_mute_on;
                }
                else
                {
                    vg_mute.Source = im_mute_off;
                }
            }

        }



        /// <summary>
        /// Reads the recorded enabled flag rather than the opacity; returns false until one of the
        /// state helpers has recorded closeBtn.
        /// </summary>
        public bool isCloseEnabled()
        {
            return buttonTapEnabled.ContainsKey(closeBtn) && buttonTapEnabled[closeBtn];
        }
        #endregion
        #region ui  events

        private void vg_mute_Tapped(object sender, RoutedEventArgs e)
        {
            try
            {
                // Flips the state first, then reports the new state both as an action and as a
                // "mute"/"unmute" tracking event.
                Muted = !Muted;
                if (Muted)
                {
                    getSdkInterface().actionAsync(ClickEvent.Action.Mute);
                    getSdkInterface().tpatAsync("mute");
                }
                else
                {
                    getSdkInterface().actionAsync(ClickEvent.Action.UnMute);
                    getSdkInterface().tpatAsync("unmute");
                }
            }
            catch (Exception ex)
            {
                Log?.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Logical enabled flag per element. It is kept apart from XAML IsTapEnabled/IsEnabled,
        /// which follow visibility, and every tap handler checks it.
        /// </summary>
        private Dictionary<FrameworkElement, bool> buttonTapEnabled = new Dictionary<FrameworkElement, bool>();

        /// <summary>
        /// Sets the result directly. A visible and enabled element gets opacity 1, visible but
        /// disabled gets 0.5, and hidden gets 0. IsTapEnabled and Control.IsEnabled follow visible
        /// only, so (closeBtn, false, true) shows close at 0.5 and lets clicks reach
        /// vg_close_Tapped, which then does nothing because the flag is false.
        /// </summary>
        private void ChangeButtonStateNoAnimation(FrameworkElement target, bool enabled, bool visible)
        {
            target.IsTapEnabled = false;
            if (!buttonTapEnabled.ContainsKey(target))
            {
                buttonTapEnabled.Add(target, enabled);
            }
            else
            {
                buttonTapEnabled[target] = enabled;
            }
            double opacity = 0;
            if (visible)
            {
                if (enabled)
                {
                    opacity = 1;
                }
                else
                {
                    opacity = disabledOpacity;
                }
            }
            else
            {
                opacity = 0;
            }
            target.Opacity = opacity;
            target.IsTapEnabled = visible;
            if (target is Control)
            {
                (target as Control).IsEnabled = visible;
            }
        }

        /// <summary>
        /// Compares the old flag and whether the element shows (opacity above 0) with the request.
        /// It returns early when nothing changes, so the repeated calls from UpdateVideoProgress
        /// cost nothing. Example: close at opacity 0 with no flag, called with (true, true), takes
        /// the first branch and fades from 0 to 1, becoming tappable.
        /// </summary>
        private void ChangeButtonState(FrameworkElement target, bool enabled, bool visible, bool animated = true)
        {
            bool tapEnabled = buttonTapEnabled.ContainsKey(target) && buttonTapEnabled[target];
            bool displayed = target.Opacity > 0;
            if (!buttonTapEnabled.ContainsKey(target))
            {
                buttonTapEnabled.Add(target, enabled);
            }
            else
            {
                buttonTapEnabled[target] = enabled;
            }
            // The flag has already been recorded, so even a call that makes no visual change
            // updates what the tap handlers will see.
            if (tapEnabled == enabled && displayed == visible)
            {
                return;
            }
            // The storyboard lets go of the opacity when it ends, so a later local value (such as
            // ChangeButtonStateNoAnimation's) takes effect; the end value is set locally below.
            DoubleAnimation animation = new DoubleAnimation()
            {
                Duration = new Duration(TimeSpan.FromMilliseconds(300)),
                FillBehavior = FillBehavior.Stop
            };

            Storyboard.SetTargetProperty(animation, "Opacity");
            if (!displayed && visible)
            {
                animation.From = 0;
                animation.To = enabled ? 1 : disabledOpacity;
                target.IsTapEnabled = true;
            }
            else if (displayed && !visible)
            {
                animation.From = target.Opacity;
                animation.To = 0;
                target.IsTapEnabled = false;
            }
            else if (displayed && !tapEnabled && enabled)
            {
                animation.From = target.Opacity;
                animation.To = 1;
            }
            else if (displayed && tapEnabled && !enabled)
            {
                animation.From = target.Opacity;
                animation.To = disabledOpacity;
            }
            else
            {
                return;
            }

            // IsEnabled follows IsTapEnabled, and only the show and hide branches above change
            // that.
            if (target is Control)
            {
                (target as Control).IsEnabled = target.IsTapEnabled;
            }

            if (!animated)
            {
                target.Opacity = (double)animation.To;
                return;
            }

            target.Opacity = (double)animation.To;
            // Each animated call builds its own 300 ms storyboard aimed at this element.
            Storyboard.SetTarget(animation, target);
            var storyboard = new Storyboard();
            storyboard.Children.Add(animation);
            storyboard.Begin();
        }

        /// <summary>
        /// The call-to-action action is sent only while its flag is enabled; clicks on a hidden or
        /// disabled button are ignored.
        /// </summary>
        private void vg_cta_Tapped(object sender, RoutedEventArgs e)
        {
            try
            {
                if (buttonTapEnabled.ContainsKey(ctaBtn) && buttonTapEnabled[ctaBtn])
                {
                    getSdkInterface().actionAsync(ClickEvent.Action.CTA);
                }
            }
            catch (Exception ex)
            {
                Log?.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Two-step flow: while the label is at opacity 0, a click fades it in and enables it; the
        /// next click opens privacy and hides it again. A label that is visible but not enabled
        /// makes the click do nothing.
        /// </summary>
        private void vg_privacy_Tapped(object sender, RoutedEventArgs e)
        {
            try
            {
                if (buttonTapEnabled.ContainsKey(privacyText) && buttonTapEnabled[privacyText])
                {
                    getSdkInterface().openPrivacyAsync(null);
                    hidePrivacyText();
                }
                else if (privacyText.Opacity == 0)
                {
                    showPrivacyText();
                }
            }
            catch (Exception ex)
            {
                Log?.Error(ex.ToString());
            }
        }

      
        /// <summary>
        /// Tapping the label itself opens privacy, but only while the label is enabled.
        /// </summary>
        private void privacyText_Tapped(object sender, TappedRoutedEventArgs e)
        {
            try
            {
                if (buttonTapEnabled.ContainsKey(privacyText) && buttonTapEnabled[privacyText])
                {
                    getSdkInterface().openPrivacyAsync(null);
                    hidePrivacyText();
                }
            }
            catch (Exception ex)
            {
                Log?.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Asks the SDK to close with the Close action, but only while the close flag is enabled.
        /// </summary>
        private void vg_close_Tapped(object sender, RoutedEventArgs e)
        {
            try
            {
                if (buttonTapEnabled.ContainsKey(closeBtn) && buttonTapEnabled[closeBtn])
                {
                    getSdkInterface().RequestCloseWithAction(ClickEvent.Action.Close);
                }
            }
            catch (Exception ex)
            {
                Log?.Error(ex.ToString());
            }
        }
        #endregion
        /// <summary>
        /// Ignored outside video mode. Each call asks again for the call-to-action when it is
        /// enabled, so it appears on the first progress update and not only after a tap.
        /// </summary>
        public void UpdateVideoProgress(double progress)
        {
            if (mode != Mode.VideoMode)
            {
                return;
            }

            if (ctaEnabled)
            {
                ChangeButtonState(ctaBtn, true, true);
            }
            
            //start showing close button at threshold, doesn't disappear afterwards
            if (closeBtn.Opacity == 0)
            {
                // For example, with showClose 5 and a non-incentivized ad, progress 4.9 does
                // nothing and progress 5 fades close in; after that its opacity is above 0 and
                // this check is skipped.
                if(progress >= (incentivized ? showCloseIncentivized : showClose )) {
                    ChangeButtonState(closeBtn, true, true);
                }
            }
        }

        /// <summary>
        /// Always reports that the overlay is ready to close.
        /// </summary>
        async public override Task<bool> RequestClose()
        {
            return true; //ready to close!
        }
    }
}
