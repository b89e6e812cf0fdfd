/*
 * States NEW to BAD for an ad bundle; data-contract serialization writes each state as its number
 * in string form, "1" through "5".
 */
using System.Runtime.Serialization;

namespace DraleRel
{
    [DataContract]
    enum AdBundleState
    {
        [EnumMember(Value = "1")]
        NEW = 1,

        [EnumMember(Value = "2")]
        LOAD = 2,

        [EnumMember(Value = "3")]
        READY = 3,

        [EnumMember(Value = "4")]
        SEEN = 4,

        [EnumMember(Value = "5")]
        BAD = 5
    }
}
