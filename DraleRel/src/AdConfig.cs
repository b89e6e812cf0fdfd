namespace DraleRel
{
    /// <summary>
    /// Settings of one play, given by the app; the service plays into AdContainer when it is set.
    /// </summary>
    public sealed partial class AdConfig
    {
        public global::Windows.UI.Xaml.Controls.UserControl AdContainer { get; set; }
        public bool Incentivized { get; set; }
        public OrientationSetting Orientation { get; set; } = OrientationSetting.AutoRotate;
        public bool SoundEnabled { get; set; } = true;
        public double Volume { get; set; } = 1.0;
        public string IncentivizedDialogTitle { get; set; }
        public string IncentivizedDialogBody { get; set; }
        public string IncentivizedDialogCloseButton { get; set; }
        public string IncentivizedDialogContinueButton { get; set; }
        public string UserId { get; set; }
        public string Placement { get; set; }
    }
}
