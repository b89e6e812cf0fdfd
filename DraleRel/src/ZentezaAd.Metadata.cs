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
    public sealed partial class ZentezaAd : global::DraleRel.IZentezaAdClass, global::Windows.Foundation.IStringable
    {
        // Methods (the members of IZentezaAdClass are implemented in ZentezaAd.cs)
        /// <summary>
        /// Implemented explicitly, so ToString is reachable only through IStringable.
        /// </summary>
        string global::Windows.Foundation.IStringable.ToString()
        {
            return GetType().FullName;
        }
    }
}
#pragma warning restore 108
#pragma warning restore 114
