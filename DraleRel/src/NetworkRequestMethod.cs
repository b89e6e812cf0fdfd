/*
 * Defines three request kinds; the data contract serializes each as its EnumMember string, "1" to
 * "3", not its name, and no member is 0, so default(NetworkRequestMethod) matches none.
 */
#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace DraleRel
{
    [global::System.Runtime.Serialization.DataContract(Name="NetworkRequestMethod")]
    internal enum NetworkRequestMethod
    {
        [global::System.Runtime.Serialization.EnumMember(Value="1")]
        GET = 1,
        [global::System.Runtime.Serialization.EnumMember(Value="2")]
        POST = 2,
        [global::System.Runtime.Serialization.EnumMember(Value="3")]
        POSTJSON = 3,
    }
}
#pragma warning restore 108
#pragma warning restore 114
