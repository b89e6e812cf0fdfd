#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace DraleRel
{
    /// <summary>
    /// Agile and Both threading let this object be called from any thread without marshaling.
    /// </summary>
    [global::Windows.Foundation.Metadata.Version(100990976)]
    [global::Windows.Foundation.Metadata.MarshalingBehavior(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
    [global::Windows.Foundation.Metadata.Threading(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
    public sealed class ZentezaAd : global::DraleRel.IZentezaAdClass, global::Windows.Foundation.IStringable
    {
        // Methods
        public extern void CloseFlexViewAd([global::System.Runtime.InteropServices.In] string placementId);
        /// <summary>
        /// Every member is extern: the bodies live in the runtime component, so these declarations
        /// must match its metadata exactly.
        /// </summary>
        public extern string DumpContent();
        public extern string GetConsentMessageVersion();
        public extern bool IsAdPlayable([global::System.Runtime.InteropServices.In] string placement);
        public extern void LoadAd([global::System.Runtime.InteropServices.In] string placement);
        public extern void SetFlexViewCloseTimeInSec([global::System.Runtime.InteropServices.In] string placementId, [global::System.Runtime.InteropServices.In] int seconds);
        /// <summary>
        /// Implemented explicitly, so ToString is reachable only through IStringable.
        /// </summary>
        extern string global::Windows.Foundation.IStringable.ToString();
    }
}
#pragma warning restore 108
#pragma warning restore 114
