/*
 * Adds a read-only Extra array to AdConfig and a Clone method. Clone builds a fresh AdConfig and
 * copies eleven settings onto it: container, incentivized flag, orientation, sound and volume, the
 * four incentivized dialog texts, user id and placement.
 */
using Windows.Foundation;
using Windows.UI.Xaml;

namespace DraleRel
{
    public sealed partial class AdConfig : IAdConfigClass
    {
        string[] _extra;

        public string[] Extra { get { return _extra; } }

        public AdConfig Clone()
        {
            var cl = new AdConfig();
            cl.AdContainer = this.AdContainer;
            cl.Incentivized = this.Incentivized;
            cl.Orientation = this.Orientation;
            cl.SoundEnabled = this.SoundEnabled;
            cl.Volume = this.Volume;
            cl.IncentivizedDialogTitle = this.IncentivizedDialogTitle;
            cl.IncentivizedDialogBody = this.IncentivizedDialogBody;
            cl.IncentivizedDialogCloseButton = this.IncentivizedDialogCloseButton;
            cl.IncentivizedDialogContinueButton = this.IncentivizedDialogContinueButton;
            cl.UserId = this.UserId;
            cl.Placement = this.Placement;
            return cl;
        }
    }
}
