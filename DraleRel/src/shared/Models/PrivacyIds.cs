using System;
using Windows.Storage.Streams;
using Windows.System.Profile;
using Windows.System.UserProfile;

namespace DraleRel.shared.Models
{
    internal static class PrivacyIds
    {
        private static IDiagnosticLog s_log;
        static PrivacyIds()
        {
            try
            {
                // If the environment is not ready the logger stays null, which is why every use
                // below goes through the null-conditional operator.
                s_log = InstanceManager.Environment[InstanceManager.GetDefaultNameSpace()].GetLogger<DeviceId>();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The IDFA returned on an iPhone with limited ad tracking enabled is a
        /// string of Hex `0`s the length of an IDFA.
        /// 
        /// On Windows, the Advertising ID is just an empty string.
        /// 
        /// Because we can't distinguish between an unauthorized app (which we're not 
        /// supposed to be) and a device that doesn't have a Advertising ID, we're mimicing
        /// the action of the iOS Advertising ID as closely as we can.
        /// </summary>
        internal static string SafelyGetRealAdvertisingId()
        {
            try
            {
                return AdvertisingManager.AdvertisingId;
            }
            catch (Exception ex)
            {
                s_log?.Error(ex.ToString());
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns an empty string when the token cannot be read; failures are only logged as
        /// warnings.
        /// </summary>
        internal static string GetHardwareId()
        {
            string ret = string.Empty;
            try
            {
                ret = getHardwareId();
            }
            catch (Exception ex)
            {
                s_log?.Warn(ex.ToString());
            }

            return ret;
        }

        private static string getHardwareId()
        {
            // The token is specific to this app package, so other apps see a different value for
            // the same device.
            HardwareToken token = HardwareIdentification.GetPackageSpecificToken(null);
            IBuffer hardwareId = token.Id;

            // Convert Windows.Storage.Streams.IBuffer to string
            DataReader dataReader = DataReader.FromBuffer(hardwareId);
            byte[] bytes = new byte[hardwareId.Length];
            dataReader.ReadBytes(bytes);

            // Hex-encodes every byte in lowercase with no separators, e.g. bytes 0A FF become
            // "0aff".
            return BitConverter.ToString(bytes).Replace("-", "").ToLower();
        }

        /// <summary>
        /// Tracking counts as enabled only when a non-blank advertising ID is returned; a failed
        /// lookup also reads as disabled.
        /// </summary>
        internal static bool AdTrackingEnabled
        {
            get
            {
                return (!String.IsNullOrWhiteSpace(SafelyGetRealAdvertisingId()));
            }
        }
    }
}
