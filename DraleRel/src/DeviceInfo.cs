/*
 * Collects a snapshot of device facts and turns it into a flat map with bracketed keys for
 * posting. The snapshot covers screen size in physical pixels, user agent, OS version, model,
 * maker, mobile carrier and free storage. The constructor does the costly work once: a UI-thread
 * block measures the window, stores the user agent and Windows version in persistent settings if
 * they are blank, and reads free space, while the calling thread reads client device info and the
 * carrier. Other properties either return cached fields or query the network and privacy ids on
 * each call. AsUrlPost joins both kinds of value, so it relies on the constructor having finished.
 */
using Windows.Networking.Connectivity;
using System;
using System.Threading.Tasks;
using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.shared.Models;
using DraleRel.utils;
using DraleRel.shared;
using Windows.Security.ExchangeActiveSyncProvisioning;
using System.Globalization;
using System.Collections.Generic;

namespace DraleRel
{
    using System.Runtime.InteropServices.WindowsRuntime;
    using Windows.ApplicationModel;
    using Windows.Graphics.Display;
    using Windows.UI.Xaml;
    using Windows.UI.Xaml.Controls;

    /// <summary>
    /// Windows device information
    /// </summary>
    internal class DeviceInfo : IDeviceInfo
    {
        /// <summary>
        /// Cached result of HardwareId; null means not yet read, so a null fallback result is
        /// looked up again on the next get.
        /// </summary>
        private string hardwareId;
        /// <summary>
        /// Key into InstanceManager.Environment; it selects both the logger and the persistent
        /// settings this instance reads and writes.
        /// </summary>
        private string m_nameSpace;
        private IDiagnosticLog m_log;

        /// <summary>
        /// Static, so setting it affects every instance; when true, AsUrlPost drops the hardware id
        /// entry after building the map, though the HardwareId getter still runs.
        /// </summary>
        internal static bool s_disableAshwidTracking = false;

        public DeviceInfo(string nameSpace)
        {
            m_nameSpace = nameSpace;
            m_log = InstanceManager.Environment[m_nameSpace].GetLogger<DeviceInfo>();

            // Completed in the finally block of the UI-thread body, so the wait at the end of the
            // constructor is released whether that body succeeds or throws, and only after all of
            // its awaits have run.
            var done = new TaskCompletionSource<bool>();

            // The block reads Window.Current and DisplayInformation for the current view and
            // creates a WebView, all of which need the UI thread. Errors inside it are logged and
            // leave the affected properties at their defaults (0 or null).
            MiscUtils.ExecuteTaskInUIThreadAsync(async () =>
            {
                try
                {
                    var res = DisplayInformation.GetForCurrentView();
                    // ResolutionScale is a percent value, so dividing by 100 gives the factor: at
                    // 150% a 1280 by 720 window becomes 1920 by 1080 pixels after rounding.
                    var scale = (double)DisplayInformation.GetForCurrentView().ResolutionScale / 100;

                    ScreenWidth = Math.Round(Window.Current.Bounds.Width * scale);
                    ScreenHeight = Math.Round(Window.Current.Bounds.Height * scale);

                    IPersistentSettings pSettings = InstanceManager.Environment[m_nameSpace].PersistentSettings;

                    // The user agent and Windows version are worked out only when the stored value
                    // is blank, so once they are stored, later instances skip the WebView and the
                    // version lookup.
                    if (String.IsNullOrWhiteSpace(pSettings.DefaultUserAgent))
                    {
                        pSettings.DefaultUserAgent = await DeviceInfo.GetDefaultUserAgentString();
                    }

                    if (String.IsNullOrWhiteSpace(pSettings.WindowsVersion))
                    {
                        pSettings.WindowsVersion = await DeviceInfo.GetWindowsVersion();
                    }

                    // Read back from settings rather than from a local result, so a value stored
                    // by an earlier instance is used as is.
                    UserAgent = pSettings.DefaultUserAgent;

                    FreeSpc = await MiscUtils.GetFreeSpace(Windows.Storage.ApplicationData.Current.LocalFolder);
                }
                catch (Exception ex)
                {
                    m_log?.Error(ex.ToString());
                }
                finally
                {
                    done.SetResult(true);
                }
            }).GetAwaiter().GetResult();

            // Model, maker and OS name are read once here and never change for this instance.
            var deviceInfo = new EasClientDeviceInformation();

            Model = deviceInfo.SystemProductName;
            Manufacturer = deviceInfo.SystemManufacturer;
            OsName = deviceInfo.OperatingSystem;

            var connectionProfiles = NetworkInformation.GetConnectionProfiles();
            // Profiles are scanned without breaking, so when several WWAN profiles of interface
            // type 243 or 244 report names, the first name of the last one wins; with none,
            // NetworkOperator stays null.
            foreach (var connectionProfile in connectionProfiles) {
                //Check if you need operator info (only applicable in cell network)
                if (connectionProfile.IsWwanConnectionProfile) {
                    //243/244 ref http://www.iana.org/assignments/ianaiftype-mib/ianaiftype-mib
                    if (connectionProfile.NetworkAdapter.IanaInterfaceType == 243 || connectionProfile.NetworkAdapter.IanaInterfaceType == 244) {
                        //Store operator name
                        if (connectionProfile.GetNetworkNames().Count > 0) {
                            NetworkOperator = connectionProfile.GetNetworkNames()[0];
                        }
                    }
                }
            }

            // Blocks until the UI-thread block has reached its finally, so ScreenWidth,
            // ScreenHeight, UserAgent and FreeSpc are settled before the object is handed out.
            done.Task.GetAwaiter().GetResult();
        }

        private static async Task<string> GetWindowsVersion()
        {
            string versionString = await MiscUtils.GetWindowsVersionAsync();

            string osVersion = string.Empty;
            if (versionString != "") {
                // Assume Windows 10 for now. WP has the same version number and we don't know how to parse the remainder. After WP this is supposed
                // to be fixed (http://msdn.microsoft.com/en-us/library/windows/apps/dn894631.aspx).
                if (versionString.StartsWith("10")) {
                    osVersion = "10.0.0.0";
                } else if (versionString.StartsWith("6.3")) {
                    osVersion = "8.1.0.0";
                }
                else
                {
                    osVersion = versionString;
                }
            } else {
                osVersion = "unknown";
            }

            return osVersion;
        }

        /// <summary>
        /// Reads the user agent of the platform web engine by loading an empty page into an
        /// offscreen WebView and evaluating navigator.userAgent in it; it has to run on the UI
        /// thread because WebView is a XAML control.
        /// </summary>
        private static async Task<string> GetDefaultUserAgentString()
        {
            var webview = new WebView();
            webview.NavigateToString("<html></html>");

            TaskCompletionSource<bool> navigated = new TaskCompletionSource<bool>();
            // The script can only run once the document has loaded, so the method waits for
            // LoadCompleted before calling InvokeScriptAsync.
            webview.LoadCompleted += (s, arg) => { navigated.SetResult(true); };

            await navigated.Task;

            return await webview.InvokeScriptAsync("eval", new[] { "navigator.userAgent;" });
        }

        public ulong FreeSpc { get; set; }
        public string UserAgent { get; private set; }
        public double ScreenWidth { get; set; }
        public double ScreenHeight { get; set; }
        public string NetworkOperator { get; private set; }

        public bool AdTrackingEnabled
        {
            get
            {
                return PrivacyIds.AdTrackingEnabled;
            }
        }

        /// <summary>
        /// Wifi and wired ethernet are both reported as WIFI; having no internet profile, or any
        /// other adapter type including cellular, gives OTHER.
        /// </summary>
        public ConfigConnectionType ConnectionType
        {
            get
            {
                var conn = NetworkInformation.GetInternetConnectionProfile();

                if (conn == null)
                {
                    return ConfigConnectionType.OTHER;
                }

                if (conn.NetworkAdapter.IanaInterfaceType == 71 || // Wifi
                    conn.NetworkAdapter.IanaInterfaceType == 6) // ethernet
                {
                   return ConfigConnectionType.WIFI;
                }

                return ConfigConnectionType.OTHER;
            }
        }

        /// <summary>
        /// Returns a type and subtype pair: ("wifi","WIFI") for wifi or ethernet, or ("mobile",
        /// data class label) for a cellular profile, for example ("mobile","HSDPA"). It returns
        /// ("mobile","UNKNOWN") when there is no internet profile, when the adapter is of another
        /// kind, or when any call throws. Data classes without a case also map to UNKNOWN.
        /// </summary>
        private ConnectionInfo ConnInfo
        {
            get
            {
                try
                {
                    var conn = NetworkInformation.GetInternetConnectionProfile();

                    if (conn != null)
                    {
                        //External source if the interface type is "wifi" or "ethernet" (wifi - 71 ethernet - 6, Ref - https://msdn.microsoft.com/en-us/library/windows/apps/windows.networking.connectivity.networkadapter.ianainterfacetype.aspx)
                        if (conn.NetworkAdapter.IanaInterfaceType == 71 || // Wifi
                            conn.NetworkAdapter.IanaInterfaceType == 6) // ethernet
                        {
                            return new ConnectionInfo("wifi", "WIFI");
                        }

                        if (conn.IsWwanConnectionProfile)
                        {
                            string optype = "UNKNOWN";
                            switch (conn.WwanConnectionProfileDetails.GetCurrentDataClass())
                            {
                                case WwanDataClass.Edge:
                                    optype = "EDGE";
                                    break;
                                case WwanDataClass.Gprs:
                                    optype = "GPRS";
                                    break;
                                case WwanDataClass.Cdma1xEvdo:
                                    optype = "EVDO_0";
                                    break;
                                case WwanDataClass.Cdma1xEvdoRevA:
                                    optype = "EVDO_A";
                                    break;
                                case WwanDataClass.Cdma1xRtt:
                                    optype = "1xRTT";
                                    break;
                                case WwanDataClass.Cdma1xEvdoRevB:
                                    optype = "EVDO_B";
                                    break;
                                case WwanDataClass.Hsdpa:
                                    optype = "HSDPA";
                                    break;
                                case WwanDataClass.Hsupa:
                                    optype = "HSUPA";
                                    break;
                                case WwanDataClass.Umts:
                                    optype = "UMTS";
                                    break;
                                case WwanDataClass.LteAdvanced:
                                    optype = "LTE";
                                    break;
                                case WwanDataClass.Cdma3xRtt:
                                    optype = "3xRTT";
                                    break;
                                case WwanDataClass.CdmaUmb:
                                    optype = "UMB";
                                    break;
                                case WwanDataClass.Cdma1xEvdv:
                                    optype = "1xEVDV";
                                    break;
                                default:
                                    optype = "UNKNOWN";
                                    break;
                            }
                            return new ConnectionInfo("mobile", optype);
                        }
                    }
                }
                catch (Exception ex)
                {
                    m_log.Error(ex.ToString());
                }

                return new ConnectionInfo("mobile", "UNKNOWN");
            }
        }

        private String osVersion = null;

        /// <summary>
        /// Gets the OS version.
        /// Object initialised asynchronously
        /// </summary>
        /// <value>
        /// The OS version.
        /// </value>
        public string OsVersion
        {
            get
            {
                // Copied on first use from persistent settings, which the constructor fills. A
                // value assigned through the setter takes precedence and is never replaced, and if
                // settings also hold null the lookup repeats on the next get.
                if (osVersion == null)
                {
                    osVersion = InstanceManager.Environment[m_nameSpace].PersistentSettings.WindowsVersion;
                }
                return osVersion;
            }
            set
            {
                osVersion = value;
            }
        }

        /// <summary>
        /// Gets the hardware id (ashwid), falling back to the advertising id
        /// when the hardware id cannot be read.
        /// </summary>
        public string HardwareId
        {
            get
            {
                // The hardware id is tried first; only when reading it throws is the advertising
                // id stored in its place, so this field can hold either kind of id.
                if (hardwareId == null)
                {
                    try
                    {
                        hardwareId = PrivacyIds.GetHardwareId();
                    }
                    catch (Exception)
                    {
                        hardwareId = PrivacyIds.SafelyGetRealAdvertisingId();
                    }
                }
                return hardwareId;
            }
        }


        /// <summary>
        /// Builds the request fields on each call, mixing values fixed at construction (screen
        /// size, user agent, model, free space) with values read now (connection, battery, locale,
        /// time zone, ad tracking). Any exception is logged and null is returned, so callers must
        /// handle a null map.
        /// </summary>
        public Dictionary<string, string> AsUrlPost()
        {
            try
            {
                var conn = ConnInfo;

                string battery_state = MiscUtils.GetBatteryState();
                // Empty strings from the battery helpers become fixed defaults: "NotPresent" for
                // state, "0" for saver and "-1" for level.
                if(battery_state.Equals(""))
                    battery_state = "NotPresent";

                string battery_saver_enabled = MiscUtils.IsBatterySaverEnabled();
                if (battery_saver_enabled.Equals(""))
                    battery_saver_enabled = "0";

                string battery_level = MiscUtils.GetBatteryLevel();
                if (battery_level.Equals(""))
                    battery_level = "-1";

                // This field carries the inverse of AdTrackingEnabled: "0" when tracking is
                // allowed, "1" when it is limited.
                string limitAdTracking = "1"; //limited
                if (PrivacyIds.AdTrackingEnabled)
                {
                    limitAdTracking = "0";
                }

                // All keys are distinct, so the initializer never hits a duplicate, and values
                // such as NetworkOperator may be null. Screen sizes were rounded in the
                // constructor, so for example 1080.0 prints as "1080" with no decimal separator.
                var device = new Dictionary<string, string>
                {
                    { "device[osv]", OsVersion },
                    { "device[carrier]", NetworkOperator },
                    { "device[os]", "windows" },
                    { "device[h]", ScreenHeight.ToString() },
                    { "device[w]", ScreenWidth.ToString() },
                    { "device[ua]", UserAgent },
                    { "device[model]", Model },
                    { "device[ifa]", PrivacyIds.SafelyGetRealAdvertisingId() },
                    { "device[lmt]",  limitAdTracking},
                    { "device[make]", Manufacturer },

                    { "device[ext][zenteza][windows][locale]", CultureInfo.CurrentCulture.Name },

                    { "device[ext][zenteza][windows][msaid]", PrivacyIds.SafelyGetRealAdvertisingId() },
                    { "device[ext][zenteza][windows][ashwid]", HardwareId },
                    { "device[ext][zenteza][windows][language]", CultureInfo.CurrentCulture.TwoLetterISOLanguageName },
                    { "device[ext][zenteza][windows][connection_type]", conn.Type },
                    { "device[ext][zenteza][windows][battery_state]", battery_state },
                    { "device[ext][zenteza][windows][battery_saver_enabled]", battery_saver_enabled },
                    { "device[ext][zenteza][windows][battery_level]", battery_level },
                    { "device[ext][zenteza][windows][storage_bytes_available]", FreeSpc.ToString() },
                    { "device[ext][zenteza][windows][time_zone]", MiscUtils.GetCurrentCLDRTimeZone() },
                    { "device[ext][zenteza][windows][os_name]", OsName },
                };

                // Removing the key rather than storing a null value leaves the field out of the
                // map entirely.
                if (s_disableAshwidTracking)
                {
                    device.Remove("device[ext][zenteza][windows][ashwid]");
                }

                return device;
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());

                return null;
            }
        }

        /// <summary>
        /// Model, Manufacturer and OsName come from EasClientDeviceInformation in the constructor
        /// and have private setters, so they stay fixed for the life of the instance.
        /// </summary>
        public string Model
        {
            get;
            private set;
        }

        public string Manufacturer
        {
            get;
            private set;
        }

        public string OsName
        {
            get;
            private set;
        }
    }
}
