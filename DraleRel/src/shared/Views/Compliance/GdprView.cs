/*
 * Shows the GDPR consent prompt and stores the user's answer through the namespace's GDPRManager
 * before returning it. With a parent element it uses a XAML ContentDialog sized from the parent
 * and shown again until a button is pressed; without a parent it uses a MessageDialog with two
 * commands. Each path converts its platform result to a ZentezaConsentStatusInternal and maps any
 * result other than the two buttons to Unknown. The texts start as built-in English defaults and
 * can be replaced before the dialog is shown.
 */
using System;
using System.Threading.Tasks;
using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.shared.Models.Compliance;
using DraleRel.utils;
using Windows.UI;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

namespace DraleRel.shared.Views.Compliance
{
    internal class GdprView : LoggableBase<GdprView>
    {
        public string Title { get; set; } = "Targeted Ads";

        public string PrimaryButtonText { get; set; } = "I Consent";

        public string SecondaryButtonText { get; set; } = "I Do Not Consent";

        public string DescriptiveText { get; set; } = "To receive more relevant ad content based on your " +
            "interactions with our ads, click \"I Consent\" below.  Either way, you will see the same amount of ads.";

        /// <summary>
        /// May be null, and null alone selects the MessageDialog path; when set, its ActualWidth
        /// limits the ContentDialog's width.
        /// </summary>
        private FrameworkElement m_parent;

        public GdprView(string nameSpace, FrameworkElement parent) : base(nameSpace)
        {
            this.m_parent = parent;
        }

        internal Task<ZentezaConsentStatusInternal> ShowConsentDialog()
        {
            // The ContentDialog takes its width from the parent, so without a parent the
            // MessageDialog is shown.
            if (this.m_parent != null)
            {
                return ShowWin10ConsentDialog();
            }
            return ShowWin81ConsentDialog();
        }

        internal async Task<ZentezaConsentStatusInternal> ShowWin81ConsentDialog()
        {
            MessageDialog dialog = new MessageDialog(DescriptiveText, Title);

            // The Ids 1 and 2 are the values ConvertWin81ResultToGdprResult switches on, so
            // changing one means changing both.
            dialog.Commands.Add(new UICommand(PrimaryButtonText) { Id = 1 });
            dialog.Commands.Add(new UICommand(SecondaryButtonText) { Id = 2 });

            // Enter picks the consent command, and a cancel index of uint.MaxValue matches neither
            // command.
            dialog.DefaultCommandIndex = 0;
            dialog.CancelCommandIndex = uint.MaxValue;

            IUICommand result = await dialog.ShowAsync();

            // An abnormal close gives Unknown, which the manager stores by clearing timestamp and
            // version while still clearing the timeout flag.
            ZentezaConsentStatusInternal consentResult = ConvertWin81ResultToGdprResult(result);

            // Log the GDPR Choice in the model here
            InstanceManager.Environment[m_nameSpace].GDPRManager.UpdateConsentStatusByModalDialog(consentResult);

            return consentResult;
        }

        private ZentezaConsentStatusInternal ConvertWin81ResultToGdprResult(IUICommand result)
        {
            // ShowAsync can finish without a command; that result, like any Id other than 1 or 2,
            // maps to Unknown, so StillNeedUserConsent stays true.
            if (result == null)
            {
                this.SafelyLogWarning("User exited Consent dialog abnormally.");
                return ZentezaConsentStatusInternal.ZentezaConsentUnknown;
            }

            // The cast works because each Id was set above as a boxed int.
            switch ((int)result.Id)
            {
                case 1:
                    return ZentezaConsentStatusInternal.ZentezaConsentAccepted;

                case 2:
                    return ZentezaConsentStatusInternal.ZentezaConsentDenied;

                default:
                    this.SafelyLogWarning("User exited Consent dialog without choosing.");
                    return ZentezaConsentStatusInternal.ZentezaConsentUnknown;
            }
        }

        internal async Task<ZentezaConsentStatusInternal> ShowWin10ConsentDialog()
        {
            ContentDialog dialog = new ContentDialog();
            dialog.Title = Title;
            dialog.PrimaryButtonText = PrimaryButtonText;
            dialog.SecondaryButtonText = SecondaryButtonText;
            dialog.Background = new SolidColorBrush(Colors.White);
            // Never narrower than 400, and as wide as the parent when the parent is wider.
            dialog.MaxWidth = Math.Max(400, m_parent.ActualWidth);
            dialog.Content = CreateContentGrid();

            // Back or Escape close the dialog with None, and it is shown again, so only a button
            // press ends the loop.
            ContentDialogResult result;
            do
            {
                result = await dialog.ShowAsync();
            }
            while (result == ContentDialogResult.None);

            // After the loop only Primary or Secondary reach the converter; its default branch is
            // a guard.
            ZentezaConsentStatusInternal consentResult = ConvertWin10ResultToGdprResult(result);

            // Storing the answer here also clears the timeout flag that
            // GdprManager.CheckForConsent set before showing the dialog.
            InstanceManager.Environment[m_nameSpace].GDPRManager.UpdateConsentStatusByModalDialog(consentResult);

            return consentResult;
        }

        private ZentezaConsentStatusInternal ConvertWin10ResultToGdprResult(ContentDialogResult result)
        {
            switch (result)
            {
                case ContentDialogResult.Primary:
                    return ZentezaConsentStatusInternal.ZentezaConsentAccepted;

                case ContentDialogResult.Secondary:
                    return ZentezaConsentStatusInternal.ZentezaConsentDenied;

                default:
                    this.SafelyLogWarning("Win10 Consent didn't get value");
                    return ZentezaConsentStatusInternal.ZentezaConsentUnknown;
            }
        }

        /// <summary>
        /// The logo in the first row, the wrapped text in the second; both rows size to their content.
        /// </summary>
        private Grid CreateContentGrid()
        {
            Grid grid = new Grid();
            RowDefinition row0 = new RowDefinition();
            RowDefinition row1 = new RowDefinition();
            row0.Height = new GridLength(0, GridUnitType.Auto);
            row1.Height = new GridLength(0, GridUnitType.Auto);
            grid.RowDefinitions.Add(row0);
            grid.RowDefinitions.Add(row1);

            Image image = new Image();
            // Stretch.None draws the logo at its natural size instead of scaling it to the row.
            image.Source = MiscUtils.LoadImageFromBase64(Resources.vg_gdprlogo);
            image.Stretch = Stretch.None;
            grid.Children.Add(image);
            Grid.SetRow(image, 0);

            TextBlock text = new TextBlock();
            // WrapWholeWords breaks lines only between words, so the text fits within the dialog's
            // MaxWidth.
            text.TextWrapping = TextWrapping.WrapWholeWords;
            text.Text = DescriptiveText;
            grid.Children.Add(text);
            Grid.SetRow(text, 1);

            return grid;
        }
    }
}
