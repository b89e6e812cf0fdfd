#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace DraleRel.UI
{
    /// <summary>
    /// A XAML UserControl, so it lives in the visual tree and must be touched from the UI thread
    /// despite the Both threading model.
    /// </summary>
    [global::Windows.Foundation.Metadata.Version(100990976)]
    [global::Windows.Foundation.Metadata.Activatable(100990976)]
    [global::Windows.Foundation.Metadata.MarshalingBehavior(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
    [global::Windows.Foundation.Metadata.Threading(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
    public sealed partial class ZentezaAdControl : global::Windows.UI.Xaml.Controls.UserControl, global::DraleRel.UI.IZentezaAdControlClass, global::Windows.Foundation.IStringable
    {
        // Constructor, methods, events and the other properties are implemented in
        // ZentezaAdControl.cs. LoadAd loads for the control's own Placement, so set Placement
        // before calling.
        string global::Windows.Foundation.IStringable.ToString()
        {
            return GetType().FullName;
        }
        // Properties
        /// <summary>
        /// ApiEndpoint and AppID are plain strings with no shown validation.
        /// </summary>
        public string ApiEndpoint
        {
            get;
            [param: global::System.Runtime.InteropServices.In]
            set;
        }
        public bool CleanStart
        {
            get;
            [param: global::System.Runtime.InteropServices.In]
            set;
        }
        public string Placement
        {
            get;
            [param: global::System.Runtime.InteropServices.In]
            set;
        }
    }
}
#pragma warning restore 108
#pragma warning restore 114
