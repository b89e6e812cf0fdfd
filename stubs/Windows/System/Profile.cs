// Stand-in for Windows.System.Profile and Windows.System.UserProfile: stable ids derived from this machine's id.
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text;
using Windows.Storage.Streams;

namespace Windows.System.Profile
{
    public static class HardwareIdentification
    {
        /// <summary>The nonce is not used: the token is the same on every call.</summary>
        public static HardwareToken GetPackageSpecificToken(IBuffer nonce)
        {
            return new HardwareToken(MachineId.Hash("HardwareToken").AsBuffer());
        }
    }

    public sealed class HardwareToken
    {
        internal HardwareToken(IBuffer id)
        {
            Id = id;
        }

        public IBuffer Id { get; }
    }

    /// <summary>Ids of this machine: hashes of /etc/machine-id (or of the machine name), never the raw id.</summary>
    internal static class MachineId
    {
        private static readonly Lazy<string> s_id = new Lazy<string>(() =>
        {
            try
            {
                string id = File.ReadAllText("/etc/machine-id").Trim();
                if (id.Length > 0)
                    return id;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
            }
            return Environment.MachineName;
        });

        internal static byte[] Hash(string purpose)
        {
            return SHA256.HashData(Encoding.UTF8.GetBytes(purpose + ":" + s_id.Value));
        }
    }
}

namespace Windows.System.UserProfile
{
    public static class AdvertisingManager
    {
        /// <summary>A stable GUID-form id of this machine (the real one is "" when the user turned it off).</summary>
        public static string AdvertisingId
        {
            get { return new Guid(Profile.MachineId.Hash("AdvertisingId").AsSpan(0, 16)).ToString(); }
        }
    }
}
