/*
 * Records who set the consent status, publisher or modal dialog; Publisher is 0, so it is the
 * default value.
 */
#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace DraleRel.shared.Models.Compliance
{
    [global::Windows.Foundation.Metadata.Version(100990976)]
    internal enum GdprConsentSource
    {
        Publisher = 0,
        ZentezaModal = 1,
    }
}
#pragma warning restore 108
#pragma warning restore 114
