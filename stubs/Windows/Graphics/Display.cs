// Stand-in for Windows.Graphics.Display: a landscape display at 100 % scale.
using System;

namespace Windows.Graphics.Display
{
    [Flags]
    public enum DisplayOrientations { None = 0, Landscape = 1, Portrait = 2, LandscapeFlipped = 4, PortraitFlipped = 8 }

    public enum ResolutionScale { Scale100Percent = 100 }

    public sealed class DisplayInformation
    {
        private DisplayInformation()
        {
        }

        public static DisplayInformation GetForCurrentView()
        {
            return new DisplayInformation();
        }

        public static DisplayOrientations AutoRotationPreferences { get; set; }

        /// <summary>
        /// These values are fixed here, whereas the real DisplayInformation reports the display's
        /// actual orientation and scale.
        /// </summary>
        public DisplayOrientations CurrentOrientation => DisplayOrientations.Landscape;
        public ResolutionScale ResolutionScale => ResolutionScale.Scale100Percent;
    }
}
