// Stand-in for Windows.Security.ExchangeActiveSyncProvisioning: the device's maker and model as this machine tells them.
using System;
using System.IO;

namespace Windows.Security.ExchangeActiveSyncProvisioning
{
    public sealed class EasClientDeviceInformation
    {
        /// <summary>"WINDOWS", as the real API answers on a PC.</summary>
        public string OperatingSystem { get { return "WINDOWS"; } }

        /// <summary>From the firmware's DMI table, "Unknown" when the machine does not expose it.</summary>
        public string SystemManufacturer { get; } = Dmi("sys_vendor");
        public string SystemProductName { get; } = Dmi("product_name");

        private static string Dmi(string name)
        {
            try
            {
                string value = File.ReadAllText("/sys/class/dmi/id/" + name).Trim();
                return value.Length > 0 ? value : "Unknown";
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return "Unknown";
            }
        }
    }
}
