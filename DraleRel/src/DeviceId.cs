/*
 * Builds an app and device identity: a publisher id, the URL-encoded type name of the running
 * application, and the package version. It exposes them as form-post fields, query fields or a
 * multi-line text dump. Hardware id, version and app name are each computed on first read and
 * cached in fields, so later reads reuse the first result. The constructor only stores the
 * namespace and resolves a logger from the environment held under that key.
 */
using System;
using System.Collections.Generic;
using DraleRel.shared.Models;

namespace DraleRel
{
    internal class DeviceId : IDeviceId
    {
        /// <summary>
        /// Starts at a fixed default and is read again by every export method, so set it before
        /// building any dictionary or string.
        /// </summary>
        public string PublisherId { get; set; } = "zentezaTest";

        private string hardwareId;

        private string sPackageName;

        private string appVersion;

        private string m_namespace;
        private IDiagnosticLog m_log;

        public DeviceId(string ns)
        {
            m_namespace = ns;
            m_log = InstanceManager.Environment[ns].GetLogger<DeviceId>();
        }

        public string HardwareId
        {
            get
            {
                // Caching depends only on a null check, so if GetHardwareId returns null, every
                // read calls it again.
                if (hardwareId == null)
                {
                    hardwareId = PrivacyIds.GetHardwareId();
                }
                return hardwareId;
            }
        }

        public string AppVersion
        {
            get
            {
                if (appVersion == null)
                {
                    appVersion = String.Format("{0}.{1}.{2}",
                        Windows.ApplicationModel.Package.Current.Id.Version.Major,
                        Windows.ApplicationModel.Package.Current.Id.Version.Minor,
                        Windows.ApplicationModel.Package.Current.Id.Version.Build);
                }
                return appVersion;
            }
        }

        public string PackageName
        {
            get
            {
                if (sPackageName == null)
                {
                    try
                    {
                        // Uses the full type name of the running Application subclass, for example
                        // "MyApp.App", not the package identity.
                        sPackageName = Windows.UI.Xaml.Application.Current.GetType().FullName;
                    }
                    catch (Exception e)
                    {

                        // The fallback is cached like a real name, so a failed lookup is not
                        // retried and the error is logged once; m_log is null-checked.
                        sPackageName = "invalid package name";
                        m_log?.Error(e.ToString());
                    }
                }

                // Encoding is applied on every read and not cached, so the field keeps the raw
                // name; "My App" is returned as "My+App".
                return System.Net.WebUtility.UrlEncode(sPackageName);
            }
        }

        public Dictionary<string, string> AsUrlPost()
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            dict.Add("app[id]", PublisherId);
            dict.Add("app[bundle]", PackageName);
            dict.Add("app[ver]", AppVersion);

            return dict;
        }

        public string AsString()
        {
            // Index 3 is the newline, placed before every label, so the text begins with a line
            // break. Ashwid is read directly from GetHardwareId rather than through the cached
            // HardwareId property, and the tracking flag is checked on each call.
            return String.Format(@"{3}Publisher Id : {0};{3}Package Name: {1};{3}Version : {2};{3}Advertiser ID: {4};{3}Ashwid:{5}",
                                        PublisherId,
                                        PackageName,
                                        AppVersion,
                                        System.Environment.NewLine,
                                        PrivacyIds.SafelyGetRealAdvertisingId(),
                                        DeviceInfo.s_disableAshwidTracking ? "**Publisher has turned off Ashwid Tracking**" : PrivacyIds.GetHardwareId());
        }

        public Dictionary<string, string> AsQuery()
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            dict.Add("app_id", PublisherId);
            // The query carries only the publisher id and advertising id, with no bundle, version
            // or hardware id.
            dict.Add("ifa", PrivacyIds.SafelyGetRealAdvertisingId());

            return dict;
        }
    }
}
