/*
 * Gives a fixed list pairing each standard UTC offset, written as sign, hours and minutes, with
 * one IANA zone name; its 38 entries run upward from -12:00 to +14:00 with no offset repeated, so
 * a search by offset finds at most one zone.
 */
using System.Collections.Generic;

namespace DraleRel.utils
{
    /// <summary>
    /// A time zone's standard UTC offset ("+05:30", "00:00" for UTC) and its Olson name.
    /// </summary>
    internal class map
    {
        /// <summary>
        /// Stored exactly as given: zero is "00:00" with no sign, so matching the text "+00:00"
        /// finds nothing.
        /// </summary>
        public string UtcOffset { get; set; }
        public string Olson { get; set; }

        /// <summary>
        /// Both strings are kept as they come, with no check of their format.
        /// </summary>
        public map(string utcOffset, string olson)
        {
            UtcOffset = utcOffset;
            Olson = olson;
        }
    }

    /// <summary>
    /// One zone per standard offset; the first entry of an offset is the one looked up.
    /// </summary>
    internal static class TZMap
    {
        /// <summary>
        /// In IANA Etc names the sign is inverted, so "Etc/GMT+12" is twelve hours behind UTC,
        /// which is why it pairs with "-12:00".
        /// </summary>
        public static readonly List<map> WindowsIanaMap = new List<map>
        {
            new map("-12:00", "Etc/GMT+12"), new map("-11:00", "Pacific/Pago_Pago"), new map("-10:00", "Pacific/Honolulu"),
            new map("-09:30", "Pacific/Marquesas"), new map("-09:00", "America/Anchorage"), new map("-08:00", "America/Los_Angeles"),
            new map("-07:00", "America/Denver"), new map("-06:00", "America/Chicago"), new map("-05:00", "America/New_York"),
            new map("-04:00", "America/Halifax"), new map("-03:30", "America/St_Johns"), new map("-03:00", "America/Sao_Paulo"),
            new map("-02:00", "Atlantic/South_Georgia"), new map("-01:00", "Atlantic/Azores"), new map("00:00", "Europe/London"),
            new map("+01:00", "Europe/Berlin"), new map("+02:00", "Europe/Kiev"), new map("+03:00", "Europe/Moscow"),
            new map("+03:30", "Asia/Tehran"), new map("+04:00", "Asia/Dubai"), new map("+04:30", "Asia/Kabul"),
            new map("+05:00", "Asia/Karachi"), new map("+05:30", "Asia/Kolkata"), new map("+05:45", "Asia/Kathmandu"),
            new map("+06:00", "Asia/Dhaka"), new map("+06:30", "Asia/Yangon"), new map("+07:00", "Asia/Bangkok"),
            new map("+08:00", "Asia/Shanghai"), new map("+08:45", "Australia/Eucla"), new map("+09:00", "Asia/Tokyo"),
            new map("+09:30", "Australia/Adelaide"), new map("+10:00", "Australia/Sydney"), new map("+10:30", "Australia/Lord_Howe"),
            new map("+11:00", "Pacific/Noumea"), new map("+12:00", "Pacific/Auckland"), new map("+12:45", "Pacific/Chatham"),
            new map("+13:00", "Pacific/Tongatapu"), new map("+14:00", "Pacific/Kiritimati")
        };
    }
}
