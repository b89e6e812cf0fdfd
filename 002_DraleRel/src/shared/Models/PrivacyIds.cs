using System;
using System.Resources;
using Windows.Networking.Connectivity;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System.Profile;
using Windows.System.UserProfile;
using Windows.Media.Protection;
using DraleRel.utils;

namespace DraleRel.shared.Models
{
	/// <summary>
	/// Wraps the identifier reads so callers get an empty string instead of an exception when an
	/// identifier is unavailable.
	/// </summary>
	internal static class PrivacyIds
	{
		static IDiagnosticLog s_log;

		static PrivacyIds()
		{
			// A failed logger lookup is swallowed, leaving s_log null, so every later log call
			// uses ?. to stay silent rather than throw.
			try
			{
				s_log = InstanceManager.Environemnt[InstanceManager.GetDefaultNameSpace()].GetLogger<DeviceId>();
			}
			catch (Exception)
			{ }
		}

        /// <summary>
        /// This may return an empty string in the event that advertising tracking is disabled.
        /// </summary>
		internal static string SafelyGetRealAdvertisingId()
		{
			try
			{
				return AdvertisingManager.AdvertisingId;
			}
			catch( Exception e )
			{
				s_log?.Error( e.ToString() );
				return string.Empty;
			}
		}

		internal static string GetHardwareId()
		{
            // Stays empty when the token read throws, so callers always get a non-null string.
            string ppinAsString = string.Empty;
			
            try
            {
                ppinAsString = getHardwareId();
            }
            catch(Exception e)
            {
                s_log?.Warn(e.ToString());
            }

			return ppinAsString;
		}

        private static string getHardwareId()
        {
            // Passing null asks for a token with no nonce, and the token's Id buffer holds the
            // identifying bytes.
            var hsaToken = HardwareIdentification.GetPackageSpecificToken(null);
            var hardwareId = hsaToken.Id;
            var dataReader = DataReader.FromBuffer(hardwareId);
            byte[] bytes = new byte[hardwareId.Length];
            dataReader.ReadBytes(bytes);
            // Bytes become lowercase hex with no separators, so two bytes 0x0A 0xFF give "0aff"
            // and each byte gives two characters.
            return BitConverter.ToString(bytes).Replace("-", "").ToLower();
        }

		/// <summary>
		/// Tracking counts as enabled only when a non-blank advertising id comes back; empty or
		/// failure both read as disabled.
		/// </summary>
		internal static bool AdTrackingEnabled => string.IsNullOrWhiteSpace( SafelyGetRealAdvertisingId() ) == false;
	}
}
