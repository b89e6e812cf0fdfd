using System;
using System.Threading.Tasks;
using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.shared.Models.Compliance;
using DraleRel.utils;
using Windows.System.Profile;
using Windows.UI;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;

namespace DraleRel.shared.Views.Compliance
{
    /// <summary>
    /// From a high-level this class manages the presentation of a UI dialog presented to the user for the purpose of choosing
    /// whether user-specific ad targeting is active.  By choosing this, users receive ads more appropriate to their tastes.
    /// </summary>
    internal class GdprView : LoggableBase<GdprView>
    {
        const int ConsentProceedId = 1;
        const int ConsentCancelId = 2;

        FrameworkElement m_parent;

        public string Title { get; set; } = "Targeted Ads";
        public string PrimaryButtonText { get; set; } = "I Consent";
        public string SecondaryButtonText { get; set; } = "I Do Not Consent";
        public string DescriptiveText { get; set; } = "To receive more relevant ad content based on your interactions with our ads, click \"I Consent\" below.  Either way, you will see the same amount of ads.";
        public GdprView( string nameSpace, FrameworkElement parent ) : base( nameSpace ) { m_parent = parent; }

        /// <summary>
        /// Always uses the ContentDialog form; the MessageDialog form is reachable only through its
        /// own method.
        /// </summary>
        internal async Task<ZentezaConsentStatusInternal> ShowConsentDialog()
        {
            return await ShowWin10ConsentDialog();
        }

        internal async Task<ZentezaConsentStatusInternal> ShowWin81ConsentDialog()
        {

            var message = new MessageDialog( DescriptiveText, Title );

            message.Commands.Add( new UICommand( PrimaryButtonText ) { Id = ConsentProceedId } );
            message.Commands.Add( new UICommand( SecondaryButtonText ) { Id = ConsentCancelId } );
            message.DefaultCommandIndex = 0;
            // An index past the command list means no command is mapped to cancel, so back or
            // escape gives no command to convert.
            message.CancelCommandIndex = uint.MaxValue;

            var result = await message.ShowAsync();
            var convertedResult = ConvertWin81ResultToGdprResult( result );

            // The converted answer is recorded before returning, so the manager holds it even if
            // the caller ignores the result.
            InstanceManager.Environemnt[m_nameSpace].GDPRManager.UpdateConsentStatusByModalDialog( convertedResult );

            return convertedResult;
        }

        ZentezaConsentStatusInternal ConvertWin81ResultToGdprResult( Windows.UI.Popups.IUICommand result )
        {
            // A null command is mapped to Unknown rather than Denied, so no explicit refusal is
            // recorded.
            if ( result == null ) // This is abnormally, so simply return cancelled as if the user pressed back.
            {
                SafelyLogWarning("User exited Consent dialog abnormally.");
                return ZentezaConsentStatusInternal.ZentezaConsentUnknown;
            }

            // The Ids set above are boxed ints, so the cast recovers ConsentProceedId or
            // ConsentCancelId; anything else falls to Unknown.
            switch ( (int)result.Id )
            {
                case ConsentProceedId:
                    return ZentezaConsentStatusInternal.ZentezaConsentAccepted;
                case ConsentCancelId:
                    return ZentezaConsentStatusInternal.ZentezaConsentDenied;
                default:
                    SafelyLogWarning("User exited Consent dialog without choosing.");
                    return ZentezaConsentStatusInternal.ZentezaConsentUnknown; // This should never happen.
            }
        }
        internal async Task<ZentezaConsentStatusInternal> ShowWin10ConsentDialog()
        {
            ContentDialog gdprDialog = null;

            gdprDialog = new ContentDialog();
            gdprDialog.Title = Title;
            gdprDialog.PrimaryButtonText = PrimaryButtonText;
            gdprDialog.SecondaryButtonText = SecondaryButtonText;
            gdprDialog.Background = new SolidColorBrush( Colors.White );
            // Never narrower than 400, and it widens to the parent's current width when the parent
            // is wider.
            gdprDialog.MaxWidth = Math.Max( 400, m_parent.ActualWidth ); // Needed to handle window size responsiveness.
            var contents = CreateContentGrid();
            gdprDialog.Content = contents;

            ContentDialogResult result;
            // Re-shows the dialog while the result is None, so dismissing it with back or escape
            // never ends it; only a button press leaves the loop.
            do
            {
                result = await gdprDialog.ShowAsync();
            }
            while ( result == ContentDialogResult.None );

            Models.Compliance.ZentezaConsentStatusInternal convertedResult;
            convertedResult = ConvertWin10ResultToGdprResult( result );

            // The recorded value can only be Accepted or Denied here, since the loop above never
            // leaves with None.
            InstanceManager.Environemnt[m_nameSpace].GDPRManager.UpdateConsentStatusByModalDialog( convertedResult );

            return convertedResult;
        }
        ZentezaConsentStatusInternal ConvertWin10ResultToGdprResult( ContentDialogResult result )
        {
            switch ( result )
            {
                case ContentDialogResult.Primary:
                    return ZentezaConsentStatusInternal.ZentezaConsentAccepted;
                case ContentDialogResult.Secondary:
                    return ZentezaConsentStatusInternal.ZentezaConsentDenied;
                default:
                    SafelyLogWarning("Win10 Consent didn't get value");
                    return ZentezaConsentStatusInternal.ZentezaConsentUnknown; // This probably means the user pressed the back key.
            }
        }
        Grid CreateContentGrid()
        {
            var grid = new Grid();
            var row0 = new RowDefinition();
            var row1 = new RowDefinition();

            // Auto rows size to their content, so the logo sits above the wrapped text with no
            // stretching.
            row0.Height = new GridLength( 0, GridUnitType.Auto );
            row1.Height = new GridLength( 0, GridUnitType.Auto );
            grid.RowDefinitions.Add( row0 );
            grid.RowDefinitions.Add( row1 );

            var image = new Image();
            image.Source = MiscUtils.LoadImageFromBase64( Resources.vg_gdprlogo );
            image.Stretch = Stretch.None;
            grid.Children.Add( image );
            Grid.SetRow( image, 0 );

            var text = new TextBlock();
            text.TextWrapping = TextWrapping.WrapWholeWords;
            text.Text = DescriptiveText;
            grid.Children.Add( text );
            Grid.SetRow( text, 1 );

            return grid;
        }
    }
}
