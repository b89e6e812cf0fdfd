/*
 * Tracks a request through NEW, SENT and DONE, serialized as "1" to "3"; with no member at 0, a
 * default-initialized value is none of the three.
 */
#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace DraleRel
{
    [global::System.Runtime.Serialization.DataContract(Name="NetworkRequestState")]
    internal enum NetworkRequestState
    {
        [global::System.Runtime.Serialization.EnumMember(Value="1")]
        NEW = 1,
        [global::System.Runtime.Serialization.EnumMember(Value="2")]
        SENT = 2,
        [global::System.Runtime.Serialization.EnumMember(Value="3")]
        DONE = 3,
    }
}
#pragma warning restore 108
#pragma warning restore 114
