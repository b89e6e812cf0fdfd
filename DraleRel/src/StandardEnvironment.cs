/*
 * Provides the app-wide environment that ad code reads its settings, services and storage from,
 * all scoped by NameSpace. It builds services such as device info, network manager, GDPR manager,
 * persistent settings and ad managers lazily, keyed by NameSpace or placement. It keeps
 * per-namespace flags in LocalSettings: first start, stored version and a fatal-error marker. Log
 * sets the fatal marker on Fatal entries, and the next GetDbSafeAsync run sees it, wipes the
 * namespace folder and only then opens the database. Log entries are formatted and raised to
 * subscribers of Diagnostic. Application suspend and resume are forwarded as its own events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Storage;
using DraleRel.utils;
using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.shared.Models.Compliance;
using DraleRel.shared.Controllers.Mraid;
using DraleRel.shared;
using DraleRel.shared.Controllers;
using Windows.ApplicationModel;
using System.Reflection;

namespace DraleRel
{
    /// <summary>
    /// Acts both as the service container and as the sink that every Logger made by GetLogger
    /// writes into.
    /// </summary>
    class StandardEnvironment : IEnvironment, ILogConsumer
    {
        IDiagnosticLog log;
        /// <summary>
        /// Log raises its events through this table's InvocationList, so handlers added here
        /// receive every formatted log entry.
        /// </summary>
        public EventRegistrationTokenTable<EventHandler<DiagnosticLogEvent>> Diagnostic { get; } = new EventRegistrationTokenTable<EventHandler<DiagnosticLogEvent>>();
        public string NameSpace { get; set; }
        NetworkManager networkManager;
        PreviousUIController m_previousUIController = null;
        object m_lockObject = new object();
        internal DbInstance db;

        #region SDK_INFO
        /// <summary>
        /// Keyed by placement, so each placement has at most one manager and the first one created
        /// for it is kept.
        /// </summary>
        public ConcurrentDictionary<string, AdManager> AdManagers { get; set; } = new ConcurrentDictionary<string, AdManager>();
        /// <summary>
        /// Creates managers in Infinite fetch mode for every placement not yet present and leaves
        /// existing entries untouched. An empty placements array does nothing.
        /// </summary>
        public void CreateAdManagers(string ns, string endpoint, params string[] placements)
        {
            // The setter is public, so the dictionary can have been replaced by null and is
            // rebuilt here.
            if (AdManagers == null)
                AdManagers = new ConcurrentDictionary<string, AdManager>();
            foreach (string placement in placements) {
                // don't recreate managers
                if (AdManagers.ContainsKey(placement) == false)
                    AdManagers.TryAdd(placement, new AdManager(ns, placement, endpoint, AdManager.AdFetchMode.Infinite));
            }
        }

        /// <summary>
        /// Same as the overload above but with a caller-chosen fetch mode, delegating each
        /// placement to CreateAdManager and ignoring its result.
        /// </summary>
        public void CreateAdManagers(string ns, string endpoint, AdManager.AdFetchMode mode, params string[] placements)
        {
            foreach (string placement in placements) {
                CreateAdManager(ns, endpoint, mode, placement);
            }
        }

        /// <summary>
        /// Returns true only when a new manager was added; returns false and keeps the existing one
        /// when the placement is already a key.
        /// </summary>
        public bool CreateAdManager(
            string ns,
            string endpoint,
            AdManager.AdFetchMode mode,
            string placement
        )
        {
            if (AdManagers == null)
                AdManagers = new ConcurrentDictionary<string, AdManager>();
            if (AdManagers.ContainsKey(placement) == true)
            {
                return false;
            }
            AdManagers.TryAdd(placement,new AdManager(ns, placement, endpoint, mode));
            return true;
        }     

        IDeviceInfo deviceInfo;
        IGDPRManager m_gdprManager = null;
        IMraidExpandResizeController m_mraidExpandResizeController = null;
        IPersistentSettings m_persistentSettings = null;
        IDeviceId deviceId;
        #endregion
        #region UTILS

        /// <summary>
        /// Needs Windows.UI.Xaml.Application.Current to exist, since it subscribes to the
        /// application lifecycle at once.
        /// </summary>
        public StandardEnvironment()
        {
            log = GetLogger<StandardEnvironment>();
            // Resuming is re-raised with a fresh EventArgs; a subscriber that throws is logged
            // rather than let out of the application's handler.
            Windows.UI.Xaml.Application.Current.Resuming += (object sender, object e) =>
                {
                    try
                    {
                        Resuming?.Invoke(sender, new EventArgs());
                    }
                    catch (Exception ex)
                    {
                        log.Error("Resuming", ex);
                    }
                };
            // Suspending is re-raised with the original SuspendingEventArgs so subscribers can
            // still use its deferral; exceptions are logged, not rethrown.
            Windows.UI.Xaml.Application.Current.Suspending += (sender, e) =>
                {
                    try
                    {
                        Suspending?.Invoke(sender, e);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Suspending2", ex);
                    }
                };
            // SDKVersion comes from the assembly's informational version attribute, falling back
            // to "1.0.0" when the attribute is missing.
            AssemblyInformationalVersionAttribute attribute = this.GetType().GetTypeInfo().Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            SDKVersion = attribute != null ? attribute.InformationalVersion : "1.0.0";
        }

        #region APP_LIVECYCLE

        public event EventHandler<SuspendingEventArgs> Suspending;

        public event EventHandler<EventArgs> Resuming;
        #endregion

        #region CLEANUP
        /// <summary>
        /// True when the "+installed" key is missing or holds "1". Setting it to false stores "0",
        /// which makes later reads false.
        /// </summary>
        public bool IsFirstStart
        {
            get
            {
                if (!Windows.Storage.ApplicationData.Current.LocalSettings.Values.ContainsKey("zenteza_" + NameSpace + "+installed"))
                    return true;
                return (string)Windows.Storage.ApplicationData.Current.LocalSettings.Values["zenteza_" + NameSpace + "+installed"] == "1";
            }
            set
            {
                Windows.Storage.ApplicationData.Current.LocalSettings.Values["zenteza_" + NameSpace + "+installed"] = value ? "1" : "0";
            }
        }

        /// <summary>
        /// Reading this has a side effect: if no version is stored yet, SDKVersion is written and
        /// version stays empty. So it is true when the app is not on its first start and either no
        /// version key existed before this read or the stored value is empty. A second read right
        /// after returns false if the first one wrote the current version.
        /// </summary>
        public bool NeedCleanup
        {
            get
            {
                string version = string.Empty;
                if (!Windows.Storage.ApplicationData.Current.LocalSettings.Values.ContainsKey("zenteza_" + NameSpace + "+version"))
                {
                    Windows.Storage.ApplicationData.Current.LocalSettings.Values["zenteza_" + NameSpace + "+version"] = this.SDKVersion;
                }
                else
                {
                    version = Windows.Storage.ApplicationData.Current.LocalSettings.Values["zenteza_" + NameSpace + "+version"].ToString();
                }
                return (this.IsFirstStart == false) && (version.Equals(string.Empty));
            }
        }

        #endregion
        #region PLAYER
        /// <summary>
        /// Each read builds a new AdViewContainer for NameSpace; nothing is cached.
        /// </summary>
        public adplay.IAdViewPlay AdPlayer
        {
            get
            {
                return new adplay.AdViewContainer(NameSpace);
            }
        }
        #endregion
        /// <summary>
        /// Built on first read under m_syncLock, so concurrent readers share a single instance. The
        /// same pattern holds for GDPRManager and MraidExpandResizeController.
        /// </summary>
        public IPersistentSettings PersistentSettings
        {
            get
            {
                lock (m_syncLock)
                {
                    if (m_persistentSettings == null)
                    {
                        m_persistentSettings = new PersistentSettings(this.NameSpace);
                    }
                    return m_persistentSettings;
                }
            }
        }
        public IGDPRManager GDPRManager
        {
            get
            {
                lock (m_syncLock)
                {
                    if (m_gdprManager == null)
                    {
                        m_gdprManager = new GdprManager(this.NameSpace);
                    }
                    return m_gdprManager;
                }
            }
        }
        public IMraidExpandResizeController MraidExpandResizeController
        {
            get
            {
                lock (m_syncLock)
                {
                    if (m_mraidExpandResizeController == null)
                    {
                        m_mraidExpandResizeController = new MraidExpandResizeController(this.NameSpace);
                    }
                    return m_mraidExpandResizeController;
                }
            }
        }
        #endregion

        #region INFRASTRUCTURE

        #region DEVICE

        /// <summary>
        /// Created on first read and reused afterwards, with no lock, like DeviceId below.
        /// </summary>
        public IDeviceInfo DeviceInfo
        {
            get
            {
                if (deviceInfo == null)
                    deviceInfo = new DeviceInfo(this.NameSpace);
                return deviceInfo;
            }
        }

        public IDeviceId DeviceId
        {
            get
            {
                if (deviceId == null)
                    deviceId = new DeviceId(this.NameSpace);
                return deviceId;
            }
        }
        #endregion

        #region NETWORK

        /// <summary>
        /// The lazily built manager allows 5 concurrent requests. A manager assigned through the
        /// setter is used as given and keeps its own Concurrency.
        /// </summary>
        public NetworkManager NetworkManager
        {
            get
            {
                if (networkManager == null)
                {
                    networkManager = new NetworkManager(this.NameSpace, false);
                    networkManager.Concurrency = 5;
                }
                return networkManager;
            }
            set
            {
                networkManager = value;
            }
        }
        #endregion

        /// <summary>
        /// Only the first caller builds and opens the database; any later caller waits on dbReady
        /// and gets the same instance. If setup throws, dbReady carries the failure, so those
        /// waiting callers get it too.
        /// </summary>
        public async Task<DbInstance> GetDbSafeAsync()
        {
            // The lock makes sure exactly one caller creates dbReady and runs setup; every other
            // caller awaits it instead.
            bool initialize = false;
            lock (thisLock)
            {
                if (dbReady == null)
                {
                    dbReady = new TaskCompletionSource<bool>();
                    initialize = true;
                }
            }
            if (!initialize)
            {
                // Once dbReady has failed, this await throws again for every later call, because
                // dbReady is never reset.
                await dbReady.Task;
                return db;
            }
            try
            {
                // Each namespace gets its own folder under LocalFolder, and it is reused if it
                // already exists.
                var folder = await ApplicationData.Current.LocalFolder.CreateFolderAsync(NameSpace, CreationCollisionOption.OpenIfExists);

                // The fatal flag is set by Log on a Fatal entry, so a crash in one run leads to a
                // wiped store in the next.
                if (this.IsFatal)
                {
                    log.Warn("There was fatal error on previous run, going to make full cleanup");
                    try
                    {
                        IReadOnlyList<IStorageItem> files = await folder.GetItemsAsync();
                        foreach (var file in files)
                        {
                            await file.DeleteAsync();
                        }
                        try
                        {
                            // A missing "Lex.db" folder or namespace subfolder throws
                            // FileNotFoundException here, which is ignored.
                            var lexFolder = (StorageFolder)await folder.GetItemAsync("Lex.db");
                            var ns_folder = await lexFolder.GetItemAsync(NameSpace);
                            await ns_folder.DeleteAsync();
                        }
                        catch (System.IO.FileNotFoundException)
                        { }
                    }
                    catch (Exception ex)
                    {
                        log.Error("Full cleanup fail", ex);
                    }
                    // The flag is cleared even when the cleanup failed, so the wipe is tried only
                    // once per fatal marker.
                    this.IsFatal = false;
                }

                db = new DbInstance(this.NameSpace, folder);

                // Entity mappings and indexes are declared before Initialize. AdBundle is indexed
                // by status and by expiry; NetworkRequest has a combined State-and-When index plus
                // expiry and group indexes.
                db.Map<AdBundle>().Automap(i => i.Id).WithIndex("State", i => i.Status).WithIndex("BestBefore", i => i.BestBefore);
                db.Map<AdSession>().Automap(i => i.Id);
                db.Map<NetworkRequest>().Automap(i => i.Id).WithIndex("StateWhen", i => i.State, i => i.When).WithIndex("BestBefore", i => i.BestBefore).WithIndex("cid1", i => i.Group);
                db.Initialize();
                // Completing dbReady releases the callers that are waiting, and they then read db.
                dbReady.SetResult(true);
                return db;
            }
            catch (Exception ex)
            {
                // The callers waiting on dbReady get the same failure.
                dbReady.SetException(ex);
                throw;
            }
        }

        /// <summary>
        /// Each read returns a new request that carries the SDK user agent, a version header and
        /// the lower-cased current culture name. The stage and verbose headers are added only when
        /// their static switches are on.
        /// </summary>
        public NetworkRequest NetworkRequest
        {
            get
            {
                var request = new NetworkRequest();
                request.Headers.Add("User-Agent", SDKUserAgent);
                request.Headers.Add("Zenteza-Version", "5.3.0");
                request.Headers.Add("Accept-Language", System.Globalization.CultureInfo.CurrentCulture.Name.ToLower());
                if (s_enableStageHeader)
                    request.Headers.Add("X-JAEGER", "stage");
                if (s_enableVerboseHeader)
                    request.Headers.Add("Zenteza-Explain", "true");
                // The application's full type name is stored once per process in the static field;
                // if it cannot be read, a placeholder is stored instead.
                if (sPackageName == null)
                {
                    try
                    {
                        sPackageName = Windows.UI.Xaml.Application.Current.GetType().FullName;
                    }
                    catch
                    {
                        sPackageName = "invalid package name";
                    }
                }
                return request;
            }
        }

        /// <summary>
        /// The operating system part is a fixed string and is not detected at run time.
        /// </summary>
        string SDKUserAgent
        {
            get
            {
                string osName = "Windows 8.1";
                // For example "ZentezaWindows/1.0.0 (Windows 8.1; native)"; the plugin part is left
                // out when PluginName is empty.
                return "ZentezaWindows/" + SDKVersion + " (" + osName + (!string.IsNullOrEmpty(PluginName) ? "; " + PluginName : "") + ")";
            }
        }

        /// <summary>
        /// Mutates and returns the same request. Any existing User-Agent is removed first so only
        /// the device agent followed by the SDK agent remains.
        /// </summary>
        public NetworkRequest SetPlatformUserAgent(NetworkRequest original)
        {
            if (original.Headers.ContainsKey("User-Agent"))
            {
                original.Headers.Remove("User-Agent");
            }
            original.Headers.Add("User-Agent", DeviceInfo.UserAgent + " " + SDKUserAgent);

            return original;
        }

        /// <summary>
        /// Like SetPlatformUserAgent but leaves only the device's own user agent, without the SDK
        /// part.
        /// </summary>
        public NetworkRequest SetDefaultUserAgent(NetworkRequest original)
        {
            if (original.Headers.ContainsKey("User-Agent"))
            {
                original.Headers.Remove("User-Agent");
            }
            original.Headers.Add("User-Agent", DeviceInfo.UserAgent);

            return original;
        }

        public string SDKVersion { get; } = "";
        public string PluginName { get; set; } = "native";
        public string EndPoint { get; set; } = "https://ads.api.zenteza.com";
        private string[] placements;
        /// <summary>
        /// The setter stores the array after passing it through MiscUtils.CleanUpPlacementsArray,
        /// so a read may differ from what was assigned.
        /// </summary>
        public string[] Placements
        {
            get
            {
                return placements;
            }
            set
            {
                placements = MiscUtils.CleanUpPlacementsArray(value);
            }
        }
        public ISharedConfig Config { get; set; } = new SharedConfig();

        /// <summary>
        /// False when the "+fatal" key is missing; otherwise true only for the stored string "1".
        /// </summary>
        public bool IsFatal
        {
            get
            {
                if (!Windows.Storage.ApplicationData.Current.LocalSettings.Values.ContainsKey("zenteza_" + NameSpace + "+fatal"))
                    return false;
                return (string)Windows.Storage.ApplicationData.Current.LocalSettings.Values["zenteza_" + NameSpace + "+fatal"] == "1";
            }
            set
            {
                Windows.Storage.ApplicationData.Current.LocalSettings.Values["zenteza_" + NameSpace + "+fatal"] = value ? "1" : "0";
            }
        }

        #region DELAYS

        /// <summary>
        /// Retry and delay settings have defaults here and can be changed by consumers through
        /// their public setters.
        /// </summary>
        public TimeSpan DelayForSoftError { get; set; } = TimeSpan.FromSeconds(30);
        public TimeSpan DelayForHardError { get; set; } = TimeSpan.FromMinutes(5);
        public TimeSpan DelayForBackoff { get; set; } = TimeSpan.FromSeconds(3);
        public int RetryAttemptsNormal { get; set; } = 3;
        public int RetryAttemptCritical { get; set; } = 9;
        public int RetryAttemptsImportant { get; set; } = 100;

        public TimeSpan LocationUpdateDelay { get; set; } = TimeSpan.FromMinutes(15);
        #endregion

        #region LOGGING

        public IDiagnosticLog GetLogger<T>()
        {
            return new Logger<T>(this);
        }

        /// <summary>
        /// values[0] must be the message string. If the last value is an Exception it is taken out
        /// as the entry's exception, and the values between the two become format arguments. For
        /// example, ("Got {0} of {1}", 3, 5, ex) gives "Got 3 of 5" with ex attached, while
        /// ("Done", ex) gives "Done" without calling string.Format.
        /// </summary>
        public void Log(Type t, LogLevel level, params object[] values)
        {
            if (level == LogLevel.Fatal)
            {
                // Persisting the marker here is what triggers the full cleanup in GetDbSafeAsync
                // on the next start.
                this.IsFatal = true;

            }
            if (Diagnostic != null)
                try
                {
                    string message = (string)values[0];
                    Exception ex = null;
                    // format string with args
                    if (values.Length > 1)
                    {
                        int startArgsIndex = 1;
                        int lastArgIndex = values.Length - 1;
                        if (values[lastArgIndex] is Exception)
                        {
                            ex = (Exception)values[lastArgIndex]; lastArgIndex--;
                        }
                        int args_count = lastArgIndex - startArgsIndex + 1;
                        if (args_count > 0)
                        {
                            object[] args = new object[args_count];
                            for (int i = startArgsIndex, k = 0; i <= lastArgIndex; i++, k++)
                                args[k] = values[i];
                            message = string.Format(message, args);
                        }
                    }
                    DiagnosticLogEvent diag = new DiagnosticLogEvent()
                    {
                        Exception = ex,
                        Message = message,
                        Level = level,
                        Type = t
                    };
                    // Handlers run on the calling thread; if one throws, the catch below reports
                    // that failure as a Warn entry.
                    Diagnostic.InvocationList?.Invoke(this, diag);
                }
                catch (Exception ex)
                {
                    // A failure while reporting the consumer error is swallowed, so logging never
                    // throws to its caller.
                    try
                    {
                        DiagnosticLogEvent diag = new DiagnosticLogEvent()
                        {
                            Exception = ex,
                            Message = "Log Consumer error",
                            Level = LogLevel.Warn,
                            Type = typeof(StandardEnvironment)
                        };
                        Diagnostic.InvocationList?.Invoke(this, diag);
                    }
                    catch (Exception) { }
                }
        }

        /// <summary>
        /// db must already be set, for example by GetDbSafeAsync, before this is called.
        /// </summary>
        public DbTable<T> GetTableSafe<T>(string tag = "", bool rethrow = false)
            where T : DBEntity
        {
            var result = db.Table<T>(tag);
            try
            {
                result.CheckHeader();
                TableInfo info = result.GetInfo();
                // A recorded data size smaller than the effective data size is treated as
                // corruption and goes to the purge path.
                if (info.DataSize < info.EffectiveDataSize)
                    throw new Exception("Corrupted file, datasize less than expected");

                // The whole table is loaded before compaction, so a read error also counts as
                // corruption.
                result.LoadAll();
                result.Compact();
            }
            catch (Exception ex)
            {
                log.Error("Compact Error (db corrupted?)", ex);
                // With rethrow the caller handles the failure and the table is left as it is;
                // otherwise the table is purged and returned empty.
                if (rethrow)
                    throw;
                result.Purge();
            }
            return result;
        }

        /// <summary>
        /// Disposes the database only; the lazily built services are left alone.
        /// </summary>
        public void Dispose()
        {
            db.Dispose();
        }

        public bool IsMobileDevice
        {
            get
            {
                // This environment always reports itself as not mobile.
                return false;
            }
        }

        /// <summary>
        /// Maximum number of events in single Report Ad request. The rest are is sent in next Report Ad
        /// </summary>
        public int MaxEventsInReportAd { get; set; } = 1000;

        #endregion

        #region DBACCESS

        /// <summary>
        /// Exposes the same field that GetDbSafeAsync fills; assigning it changes what later
        /// GetDbSafeAsync waiters and GetTableSafe use.
        /// </summary>
        public DbInstance DbInstance { get => db; set => db = value; }

        /// <summary>
        /// Guarded by its own lock object, separate from m_syncLock. The getter builds the
        /// controller on first read, and a value set through the setter, null included, is returned
        /// or rebuilt on the next read.
        /// </summary>
        public PreviousUIController PreviousUIController
        {
            get
            {
                lock (m_lockObject)
                {
                    if (m_previousUIController == null)
                    {
                        m_previousUIController = new PreviousUIController(this.NameSpace);

                    }
                    return m_previousUIController;
                }
            }

            set
            {
                lock (m_lockObject)
                {
                    m_previousUIController = value;
                }
            }
        }

        #endregion

        #endregion

        #region INTERNAL

        /// <summary>
        /// Guards only the creation of dbReady in GetDbSafeAsync.
        /// </summary>
        private object thisLock = new object();
        /// <summary>
        /// Null until the first GetDbSafeAsync call; then it tells every caller whether the
        /// database opened or failed.
        /// </summary>
        private TaskCompletionSource<bool> dbReady;
        static StandardEnvironment()
        {
        }

        private object m_syncLock = new object();
        /// <summary>
        /// Both header switches are static, so they affect requests built by every instance; they
        /// are off by default.
        /// </summary>
        internal static bool s_enableStageHeader = false;
        internal static bool s_enableVerboseHeader = false;

        private static string sPackageName;
        #endregion
    }
}
