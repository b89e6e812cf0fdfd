/*
 * Persists GDPR consent data, user segmentation counters and device strings in the app's local
 * settings container, each under a fixed key. Values are written as strings and parsed back on
 * read. When a key is missing or parsing fails, readers return a default (Unknown, Publisher,
 * null, false or 0) and log the failure through the base class. Every access locks the single
 * static container, so all instances share one store and one lock. The two Remove methods clear
 * the GDPR group and the segmentation group separately.
 */
using System;
using Windows.Storage;
using DraleRel.shared.Models.Compliance;

namespace DraleRel.shared.CrossCuttingConcerns
{
    class PersistentSettings : LoggableBase<PersistentSettings>, IPersistentSettings
    {
        /// <summary>
        /// These strings are the stored keys, so renaming one makes previously saved values read as
        /// their defaults.
        /// </summary>
        private const string k_gdprConsent = "GdprConsent";
        private const string k_gdprSource = "GdprSource";
        private const string k_gdprTimeStamp = "GdprConsentTimestamp";
        private const string k_watchForGdprTimeout = "WatchForGdprTimeout";
        private const string k_gdprConsentMessageVersion = "GdprConsentMessageVersion";
        private const string k_gdprLastConsentMessageVersionFromServer = "GdprLastConsentMessageVersionFromServer";

        private const string k_userSegEnabled = "UserSegEnabled";
        private const string k_isPayingUser = "UserSegIsPayingUser";
        private const string k_daysInApplication = "UserSegDaysInApplication";
        private const string k_consecutiveDaysInApplication = "UserSegConsecutiveDaysInApplication";
        private const string k_numberOfAdsClicked = "UserSegNumberOfAdsClicked";
        private const string k_isViralUser = "UserSegIsViralUser";
        private const string k_lastRunningDate = "UserSegLastRunningDate";

        /// <summary>
        /// Neither Remove method clears these two device keys.
        /// </summary>
        private const string k_zenteza_user_agent = "zenteza_user_agent";
        private const string k_zenteza_windows_version = "zenteza_windows_version";

        /// <summary>
        /// The container is captured once for the class and also serves as the lock for every read
        /// and write.
        /// </summary>
        private static ApplicationDataContainer s_localSettings = ApplicationData.Current.LocalSettings;

        public PersistentSettings(string nameSpace) : base(nameSpace) 
        { 
        }

        public void RemoveAllGDPRSettings()
        {
            try
            {
                // The whole group is removed under one lock, so a reader taking the same lock sees
                // all of these keys or none.
                lock (s_localSettings)
                {
                    s_localSettings.Values.Remove(k_gdprConsent);
                    s_localSettings.Values.Remove(k_gdprSource);
                    s_localSettings.Values.Remove(k_gdprConsentMessageVersion);
                    s_localSettings.Values.Remove(k_gdprLastConsentMessageVersionFromServer);
                    s_localSettings.Values.Remove(k_gdprTimeStamp);
                    s_localSettings.Values.Remove(k_watchForGdprTimeout);
                }
            }
            catch (Exception ex)
            {
                SafelyLogError(ex);
            }
        }

        public void RemoveAllUserSegmentationSettings()
        {
            try
            {
                lock (s_localSettings)
                {
                    s_localSettings.Values.Remove(k_userSegEnabled);
                    s_localSettings.Values.Remove(k_isPayingUser);
                    s_localSettings.Values.Remove(k_daysInApplication);
                    s_localSettings.Values.Remove(k_consecutiveDaysInApplication);
                    s_localSettings.Values.Remove(k_numberOfAdsClicked);
                    s_localSettings.Values.Remove(k_isViralUser);
                    s_localSettings.Values.Remove(k_lastRunningDate);
                }
            }
            catch (Exception ex)
            {
                SafelyLogError(ex);
            }
        }

        public ZentezaConsentStatusInternal GdprConsentStatus
        {
            get
            {
                try
                {
                    lock (s_localSettings)
                    {
                        // A missing key means consent was never recorded, so the status reads as
                        // Unknown.
                        if (s_localSettings.Values[k_gdprConsent] == null)
                        {
                            return ZentezaConsentStatusInternal.ZentezaConsentUnknown;
                        }
                        var status = s_localSettings.Values[k_gdprConsent].ToString();
                        // The setter stores the enum name, which Enum.Parse turns back. An
                        // unrecognized string throws, is caught below, and reads as Unknown.
                        return (ZentezaConsentStatusInternal)Enum.Parse(typeof(ZentezaConsentStatusInternal), status);
                    }
                }
                catch (Exception ex)
                {
                    SafelyLogError(ex);
                    return ZentezaConsentStatusInternal.ZentezaConsentUnknown;
                }
            }
            set
            {
                // The setter has no try/catch, so storage errors reach the caller here, unlike the
                // Bool, Long and Int setters, which log and swallow them.
                lock (s_localSettings)
                {
                    s_localSettings.Values[k_gdprConsent] = value.ToString();
                }
            }
        }

        public GdprConsentSource GdprConsentSource
        {
            get
            {
                try
                {
                    lock (s_localSettings)
                    {
                        if (s_localSettings.Values[k_gdprSource] == null)
                        {
                            // A missing or unparsable source defaults to Publisher.
                            return GdprConsentSource.Publisher;
                        }
                        var source = s_localSettings.Values[k_gdprSource].ToString();
                        return (GdprConsentSource)Enum.Parse(typeof(GdprConsentSource), source);
                    }
                }
                catch (Exception ex)
                {
                    SafelyLogError(ex);
                    return GdprConsentSource.Publisher;
                }
            }
            set
            {
                lock (s_localSettings)
                {
                    s_localSettings.Values[k_gdprSource] = value.ToString();
                }
            }
        }

        public string GdprConsentMessageVersion
        {
            get
            {
                // Returns null when the key was never written.
                return GetString(k_gdprConsentMessageVersion);
            }
            set
            {
                SetString(k_gdprConsentMessageVersion, value);
            }
        }

        public string GdprLastConsentMessageVersionFromServer
        {
            get
            {
                return GetString(k_gdprLastConsentMessageVersionFromServer);
            }
            set
            {
                SetString(k_gdprLastConsentMessageVersionFromServer, value);
            }
        }

        public long GdprConsentTimestamp
        {
            get
            {
                // Reads 0 when missing or when the stored text is not a 64-bit integer.
                return GetLong(k_gdprTimeStamp);
            }
            set
            {
                SetLong(k_gdprTimeStamp, value);
            }
        }

        public bool WatchForGDPRTimeout
        {
            get
            {
                // Reads false when the key is missing or holds anything TryParse rejects.
                return GetBool(k_watchForGdprTimeout);
            }
            set
            {
                SetBool(k_watchForGdprTimeout, value);
            }
        }

        public bool UserSegEnabled
        {
            get
            {
                return GetBool(k_userSegEnabled);
            }
            set
            {
                SetBool(k_userSegEnabled, value);
            }
        }

        public bool IsPayingUser
        {
            get
            {
                return GetBool(k_isPayingUser);
            }
            set
            {
                SetBool(k_isPayingUser, value);
            }
        }

        public int DaysInApplication
        {
            get
            {
                // Counters read 0 until first written.
                return GetInt(k_daysInApplication);
            }
            set
            {
                SetInt(k_daysInApplication, value);
            }
        }

        public int ConsecutiveDaysInApplication
        {
            get
            {
                return GetInt(k_consecutiveDaysInApplication);
            }
            set
            {
                SetInt(k_consecutiveDaysInApplication, value);
            }
        }

        public int NumberOfAdsClicked
        {
            get
            {
                return GetInt(k_numberOfAdsClicked);
            }
            set
            {
                SetInt(k_numberOfAdsClicked, value);
            }
        }

        public bool IsViralUser
        {
            get
            {
                return GetBool(k_isViralUser);
            }
            set
            {
                SetBool(k_isViralUser, value);
            }
        }

        /// <summary>
        /// The date round-trips through DateTime.ToString and DateTime.Parse, both using the
        /// current culture. If the culture changes between the write and the read, the parse can
        /// fail, which is logged and reads as null.
        /// </summary>
        public DateTime? LastRunningDate
        {
            get
            {
                try
                {
                    var time = GetString(k_lastRunningDate);
                    if (string.IsNullOrWhiteSpace(time))
                    {
                        return null;
                    }
                    else
                    {
                        return DateTime.Parse(time);
                    }
                }
                catch (Exception ex)
                {
                    SafelyLogError(ex);
                    return null;
                }
            }
            set
            {
                // Assigning null stores an empty string, because ToString on an empty nullable
                // returns "", and the getter then reads that as null.
                SetString(k_lastRunningDate, value.ToString());
            }
        }

        public string DefaultUserAgent
        {
            get
            {
                var rtn = GetString(k_zenteza_user_agent);
                // Missing or whitespace values become an empty string, so this getter and
                // WindowsVersion never return null.
                if (string.IsNullOrWhiteSpace(rtn))
                {
                    rtn = string.Empty;
                }
                return rtn;
            }
            set
            {
                SetString(k_zenteza_user_agent, value);
            }
        }

        public string WindowsVersion
        {
            get
            {
                var rtn = GetString(k_zenteza_windows_version);
                if (string.IsNullOrWhiteSpace(rtn))
                {
                    rtn = string.Empty;
                }
                return rtn;
            }
            set
            {
                SetString(k_zenteza_windows_version, value);
            }
        }

        /// <summary>
        /// Shared string reader: any stored object is returned through ToString, and null is
        /// returned when the key is missing or on error.
        /// </summary>
        private string GetString(string propertyName)
        {
            try
            {
                lock (s_localSettings)
                {
                    if (s_localSettings.Values[propertyName] == null)
                    {
                        return null;
                    }
                    else
                    {
                        return s_localSettings.Values[propertyName].ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                SafelyLogError(ex);
                return null;
            }
        }

        private void SetString(string propertyName, string value)
        {
            lock (s_localSettings)
            {
                s_localSettings.Values[propertyName] = value;
            }
        }

        private bool GetBool(string propertyName)
        {
            try
            {
                lock (s_localSettings)
                {
                    var boolStr = s_localSettings.Values[propertyName];
                    if (boolStr == null)
                    {
                        return false;
                    }
                    else
                    {
                        bool result = false;
                        // A failed TryParse leaves result false, so a stored "yes" reads as false.
                        // The "True" and "False" written by SetBool parse back without trouble.
                        Boolean.TryParse(boolStr.ToString(), out result);
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                SafelyLogError(ex);
                return false;
            }
        }

        private void SetBool(string propertyName, bool value)
        {
            lock (s_localSettings)
            {
                try
                {
                    // Booleans are stored as text rather than as bool values, so every read goes
                    // through the parse in GetBool.
                    s_localSettings.Values[propertyName] = value.ToString();
                }
                catch (Exception ex)
                {
                    SafelyLogError(ex);
                }
            }
        }

        private Int64 GetLong(string propertyName)
        {
            try
            {
                lock (s_localSettings)
                {
                    if (s_localSettings.Values[propertyName] == null)
                    {
                        return 0;
                    }
                    else
                    {
                        // Int64.Parse throws on non-numeric or out-of-range text, such as "12ab",
                        // and the catch below turns that into 0.
                        return Int64.Parse(s_localSettings.Values[propertyName].ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                SafelyLogError(ex);
                return 0;
            }
        }

        private void SetLong(string propertyName, Int64 value)
        {
            lock (s_localSettings)
            {
                try
                {
                    s_localSettings.Values[propertyName] = value.ToString();
                }
                catch (Exception ex)
                {
                    SafelyLogError(ex);
                }
            }
        }

        private int GetInt(string propertyName)
        {
            try
            {
                lock (s_localSettings)
                {
                    if (s_localSettings.Values[propertyName] == null)
                    {
                        return 0;
                    }
                    else
                    {
                        // A stored value above int.MaxValue, such as "3000000000", throws
                        // OverflowException and reads as 0.
                        return int.Parse(s_localSettings.Values[propertyName].ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                SafelyLogError(ex);
                return 0;
            }
        }

        private void SetInt(string propertyName, int value)
        {
            lock (s_localSettings)
            {
                try
                {
                    // Like SetBool and SetLong, a failed write is logged and swallowed, so the
                    // caller cannot tell the value was not saved.
                    s_localSettings.Values[propertyName] = value.ToString();
                }
                catch (Exception ex)
                {
                    SafelyLogError(ex);
                }
            }
        }
    }
}
