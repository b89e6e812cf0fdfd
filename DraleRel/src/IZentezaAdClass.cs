#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace DraleRel
{
    /// <summary>
    /// Only ZentezaAd may implement this interface; the Guid identifies it across the Windows
    /// Runtime boundary, so changing a member breaks binary callers.
    /// </summary>
    [global::Windows.Foundation.Metadata.ExclusiveTo(typeof(global::DraleRel.ZentezaAd))]
    [global::Windows.Foundation.Metadata.Guid(0x075AE55A, 0x570E, 0x55DC, 0x6D, 0x2C, 0x3A, 0xFE, 0xC4, 0x08, 0x00, 0x34)]
    [global::Windows.Foundation.Metadata.Version(100990976)]
    internal interface IZentezaAdClass
    {
        /// <summary>
        /// Placement ids are passed as input-only strings; nothing is marshaled back to the caller.
        /// </summary>
        void CloseFlexViewAd(
            [global::System.Runtime.InteropServices.In] string placementId);

        string DumpContent();

        string GetConsentMessageVersion();

        bool IsAdPlayable(
            [global::System.Runtime.InteropServices.In] string placement);

        void LoadAd(
            [global::System.Runtime.InteropServices.In] string placement);

        /// <summary>
        /// The close delay is given per placement, in whole seconds.
        /// </summary>
        void SetFlexViewCloseTimeInSec(
            [global::System.Runtime.InteropServices.In] string placementId,
            [global::System.Runtime.InteropServices.In] int seconds);
    }
}
#pragma warning restore 108
#pragma warning restore 114
