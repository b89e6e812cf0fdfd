/*
 * Names two result content kinds, serialized as "1" and "2"; no member is 0, so a
 * default-initialized value matches neither.
 */
#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace DraleRel
{
    [global::System.Runtime.Serialization.DataContract(Name="NetworkResultContentType")]
    internal enum NetworkResultContentType
    {
        [global::System.Runtime.Serialization.EnumMember(Value="1")]
        ANY = 1,
        [global::System.Runtime.Serialization.EnumMember(Value="2")]
        JSON = 2,
    }
}
#pragma warning restore 108
#pragma warning restore 114
