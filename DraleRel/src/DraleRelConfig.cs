/*
 * Holds the start options for the ad service as settable properties: an endpoint, a clean-start
 * flag, a tracking opt-out, two optional disk-space limits and plugin name and version. Its
 * IStringable ToString reports only the type's full name, not any option value.
 */
#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace DraleRel
{
    [global::Windows.Foundation.Metadata.Version(100990976)]
    [global::Windows.Foundation.Metadata.Activatable(100990976)]
    [global::Windows.Foundation.Metadata.MarshalingBehavior(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
    [global::Windows.Foundation.Metadata.Threading(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
    public sealed partial class DraleRelConfig : global::DraleRel.IDraleRelConfigClass, global::Windows.Foundation.IStringable
    {
        // Constructors
        public DraleRelConfig()
        {
        }
        /// <summary>
        /// Activatable with a public parameterless constructor, so apps can create it directly from
        /// XAML or code.
        /// </summary>
        string global::Windows.Foundation.IStringable.ToString()
        {
            // For this class the result is "DraleRel.DraleRelConfig", whatever the property
            // values.
            return GetType().FullName;
        }

        // Properties
        public global::System.Uri ApiEndpoint { get; set; }
        public bool CleanStart { get; set; }
        public bool DisableAshwidTracking { get; set; }
        /// <summary>
        /// Nullable, so null means no limit was set, which is distinct from a limit of zero.
        /// </summary>
        public ulong? MinimumDiskSpaceForInit { get; set; }
        public ulong? MinimumDiskSpaceForAd { get; set; }
        public string PluginName { get; set; }
        public string PluginVersion { get; set; }
    }
}
#pragma warning restore 108
#pragma warning restore 114
