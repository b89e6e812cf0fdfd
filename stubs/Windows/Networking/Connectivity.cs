// Stand-in for Windows.Networking.Connectivity: connection profiles answered from this machine's network interfaces.
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace Windows.Networking.Connectivity
{
    public delegate void NetworkStatusChangedEventHandler(object sender);

    public enum NetworkConnectivityLevel { None = 0, LocalAccess = 1, ConstrainedInternetAccess = 2, InternetAccess = 3 }

    public enum WwanDataClass : uint
    {
        None = 0, Gprs = 1, Edge = 2, Umts = 4, Hsdpa = 8, Hsupa = 16, LteAdvanced = 32,
        Cdma1xRtt = 65536, Cdma1xEvdo = 131072, Cdma1xEvdoRevA = 262144, Cdma1xEvdv = 524288,
        Cdma3xRtt = 1048576, Cdma1xEvdoRevB = 2097152, CdmaUmb = 4194304
    }

    public sealed class NetworkAdapter
    {
        internal NetworkAdapter(uint ianaInterfaceType)
        {
            IanaInterfaceType = ianaInterfaceType;
        }

        /// <summary>System.Net's interface type numbers are IANA's: Ethernet 6, Wireless80211 71, Loopback 24.</summary>
        public uint IanaInterfaceType { get; }
    }

    /// <summary>No profile of this machine is a WWAN one, so none is ever made.</summary>
    public sealed class WwanConnectionProfileDetails
    {
        private WwanConnectionProfileDetails()
        {
        }

        public WwanDataClass GetCurrentDataClass()
        {
            return WwanDataClass.None;
        }
    }

    /// <summary>One network interface of this machine that is up.</summary>
    public sealed class ConnectionProfile
    {
        private readonly string m_name;

        internal ConnectionProfile(NetworkInterface nic)
        {
            m_name = nic.Name;
            NetworkAdapter = new NetworkAdapter((uint)nic.NetworkInterfaceType);
        }

        public NetworkAdapter NetworkAdapter { get; }
        public bool IsWwanConnectionProfile { get { return false; } }
        public WwanConnectionProfileDetails WwanConnectionProfileDetails { get { return null; } }

        /// <summary>Up counts as internet access, loopback included (the ad server stand-in listens on 127.0.0.1).</summary>
        public NetworkConnectivityLevel GetNetworkConnectivityLevel()
        {
            return NetworkConnectivityLevel.InternetAccess;
        }

        public IReadOnlyList<string> GetNetworkNames()
        {
            return new[] { m_name };
        }
    }

    public static class NetworkInformation
    {
        private static readonly object s_lock = new object();
        private static NetworkStatusChangedEventHandler s_changed;
        private static bool s_hooked;

        /// <summary>Interfaces that are up; some Linux machines tell loopback's state as Unknown, which counts as up.</summary>
        private static IEnumerable<NetworkInterface> Up()
        {
            return NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up
                || (n.OperationalStatus == OperationalStatus.Unknown && n.NetworkInterfaceType == NetworkInterfaceType.Loopback));
        }

        public static IReadOnlyList<ConnectionProfile> GetConnectionProfiles()
        {
            return Up().Select(n => new ConnectionProfile(n)).ToList();
        }

        /// <summary>The first up interface that is not loopback, else the loopback one; null when nothing is up.</summary>
        public static ConnectionProfile GetInternetConnectionProfile()
        {
            var nic = Up().OrderBy(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback).FirstOrDefault();
            return nic == null ? null : new ConnectionProfile(nic);
        }

        /// <summary>Raised (sender null) when this machine's addresses or availability change.</summary>
        public static event NetworkStatusChangedEventHandler NetworkStatusChanged
        {
            add
            {
                lock (s_lock)
                {
                    s_changed += value;
                    if (!s_hooked)
                    {
                        s_hooked = true;
                        NetworkChange.NetworkAddressChanged += (sender, e) => Raise();
                        NetworkChange.NetworkAvailabilityChanged += (sender, e) => Raise();
                    }
                }
            }
            remove
            {
                lock (s_lock)
                    s_changed -= value;
            }
        }

        private static void Raise()
        {
            NetworkStatusChangedEventHandler handlers;
            lock (s_lock)
                handlers = s_changed;
            handlers?.Invoke(null);
        }
    }
}
