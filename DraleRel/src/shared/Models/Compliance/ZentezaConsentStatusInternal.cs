/*
 * Lists four consent states; ZentezaConsentUnknown is 0, so an uninitialized status reads as
 * unknown, and a timeout denial stays distinct from an explicit one.
 */
#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace DraleRel.shared.Models.Compliance
{
    internal enum ZentezaConsentStatusInternal
    {
        ZentezaConsentUnknown = 0,
        ZentezaConsentAccepted = 1,
        ZentezaConsentDenied = 2,
        VungledDeniedByTimeout = 3,
    }
}
#pragma warning restore 108
#pragma warning restore 114
