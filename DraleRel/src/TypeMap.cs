/*
 * Declares one getter-only List<string>; having no setter doesn't stop callers from changing the
 * returned list.
 */
#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace DraleRel
{
    internal interface TypeMap
    {
        global::System.Collections.Generic.List<string> Indexes
        {
            get;
        }
    }
}
#pragma warning restore 108
#pragma warning restore 114
