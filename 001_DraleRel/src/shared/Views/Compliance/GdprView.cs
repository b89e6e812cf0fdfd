using System;
using System.Threading.Tasks;
using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.shared.Models.Compliance;
using Windows.UI.Popups;
using Windows.UI.Xaml;

namespace DraleRel.shared.Views.Compliance
{
    internal class GdprView : LoggableBase<GdprView>
    {
        public string Title { get; set; } = "Targeted Ads";

        public string PrimaryButtonText { get; set; } = "I Consent";

        public string SecondaryButtonText { get; set; } = "I Do Not Consent";

        public string DescriptiveText { get; set; } = "To receive more relevant ad content based on your " +
            "interactions with our ads, click \"I Consent\" below.  Either way, you will see the same amount of ads.";

        private FrameworkElement m_parent;

        public GdprView(string nameSpace, FrameworkElement parent) : base(nameSpace)
        {
            this.m_parent = parent;
        }

        internal Task<ZentezaConsentStatusInternal> ShowConsentDialog()
        {
            return ShowWin81ConsentDialog();
        }

        internal async Task<ZentezaConsentStatusInternal> ShowWin81ConsentDialog()
        {
            MessageDialog dialog = new MessageDialog(DescriptiveText, Title);

            dialog.Commands.Add(new UICommand(PrimaryButtonText) { Id = 1 });
            dialog.Commands.Add(new UICommand(SecondaryButtonText) { Id = 2 });

            // Enter selects "I Consent"; Escape maps to no command, so ShowAsync can return null
            // and the result becomes unknown.
            dialog.DefaultCommandIndex = 0;
            dialog.CancelCommandIndex = uint.MaxValue;

            // Awaiting here keeps the caller's task open until a button is chosen, so the stored
            // status is written only after the user answers.
            IUICommand result = await dialog.ShowAsync();

            ZentezaConsentStatusInternal consentResult = ConvertWin81ResultToGdprResult(result);

            // Log the GDPR Choice in the model here
            InstanceManager.Environemnt[m_nameSpace].GDPRManager.UpdateConsentStatusByModalDialog(consentResult);

            return consentResult;
        }

        /// <summary>
        /// Ids 1 and 2 must match the commands added above; any other or missing result is treated
        /// as no answer.
        /// </summary>
        private ZentezaConsentStatusInternal ConvertWin81ResultToGdprResult(IUICommand result)
        {
            if (result == null)
            {
                this.SafelyLogWarning("User exited Consent dialog abnormally.");
                return ZentezaConsentStatusInternal.ZentezaConsentUnknown;
            }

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
    }
}
