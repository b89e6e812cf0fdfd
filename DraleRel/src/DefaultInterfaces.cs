#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace DraleRel
{
    /// <summary>
    /// Default interfaces of the public classes; nothing is called through them, so they hold no
    /// members.
    /// </summary>
    [global::Windows.Foundation.Metadata.ExclusiveTo(typeof(global::DraleRel.AdConfig))]
    [global::Windows.Foundation.Metadata.Version(100990976)]
    internal interface IAdConfigClass
    {
    }

    [global::Windows.Foundation.Metadata.ExclusiveTo(typeof(global::DraleRel.AdEndEventArgs))]
    [global::Windows.Foundation.Metadata.Version(100990976)]
    internal interface IAdEndEventArgsClass
    {
    }

    [global::Windows.Foundation.Metadata.ExclusiveTo(typeof(global::DraleRel.AdEventArgs))]
    [global::Windows.Foundation.Metadata.Version(100990976)]
    internal interface IAdEventArgsClass
    {
    }

    [global::Windows.Foundation.Metadata.ExclusiveTo(typeof(global::DraleRel.AdFactory))]
    [global::Windows.Foundation.Metadata.Version(100990976)]
    internal interface IAdFactoryClass
    {
    }

    /// <summary>
    /// The interface is linked to PlacementConfig through ExclusiveTo, not by its name, which says
    /// AdPlacementConfig.
    /// </summary>
    [global::Windows.Foundation.Metadata.ExclusiveTo(typeof(global::DraleRel.PlacementConfig))]
    [global::Windows.Foundation.Metadata.Version(100990976)]
    internal interface IAdPlacementConfigClass
    {
    }

    [global::Windows.Foundation.Metadata.ExclusiveTo(typeof(global::DraleRel.AdPlayableEventArgs))]
    [global::Windows.Foundation.Metadata.Version(100990976)]
    internal interface IAdPlayableEventArgsClass
    {
    }

    [global::Windows.Foundation.Metadata.ExclusiveTo(typeof(global::DraleRel.AdViewEventArgs))]
    [global::Windows.Foundation.Metadata.Version(100990976)]
    internal interface IAdViewEventArgsClass
    {
    }

    [global::Windows.Foundation.Metadata.ExclusiveTo(typeof(global::DraleRel.DiagnosticLogEvent))]
    [global::Windows.Foundation.Metadata.Version(100990976)]
    internal interface IDiagnosticLogEventClass
    {
    }

    /// <summary>
    /// Like the others, it declares no members, so adding a public member to the class does not
    /// require changing it.
    /// </summary>
    [global::Windows.Foundation.Metadata.ExclusiveTo(typeof(global::DraleRel.DraleRelConfig))]
    [global::Windows.Foundation.Metadata.Version(100990976)]
    internal interface IDraleRelConfigClass
    {
    }
}
#pragma warning restore 108
#pragma warning restore 114
