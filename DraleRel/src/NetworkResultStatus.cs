#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace DraleRel
{
    /// <summary>
    /// Three outcomes only; a reader seeing any other serialized value has no member to map it to.
    /// </summary>
    [global::System.Runtime.Serialization.DataContract(Name="NetworkResultStatus")]
    internal enum NetworkResultStatus
    {
        [global::System.Runtime.Serialization.EnumMember(Value="1")]
        DONE = 1,
        [global::System.Runtime.Serialization.EnumMember(Value="2")]
        ERROR = 2,
        [global::System.Runtime.Serialization.EnumMember(Value="3")]
        FAILED = 3,
    }
}
#pragma warning restore 108
#pragma warning restore 114
