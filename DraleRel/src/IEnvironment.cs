/*
 * Per-namespace environment that gathers what the ad code needs: logging, suspend and resume
 * events, retry counts and delays, networking, the database, ad managers per placement, the ad
 * player, compliance and settings objects, shared config and device data. Code looks an
 * environment up by its namespace string, as XboxInput81 does through
 * InstanceManager.Environment[ns], so one process can hold several environments side by side.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.ApplicationModel;

namespace DraleRel
{
    internal interface IEnvironment
    {
        //system suspending event
        EventRegistrationTokenTable<System.EventHandler<DiagnosticLogEvent>> Diagnostic { get; }
        event EventHandler<SuspendingEventArgs> Suspending;
        event EventHandler<EventArgs> Resuming;


        //logging
        IDiagnosticLog GetLogger<T>();

        //delay for download attempts
        TimeSpan DelayForBackoff { get; set; }
        TimeSpan DelayForSoftError { get; set; }
        TimeSpan DelayForHardError { get; set; }
        int RetryAttemptsImportant { get; set; }
        int RetryAttemptsNormal { get; set; }
        int RetryAttemptCritical { get; set; }
        int MaxEventsInReportAd { get; set; }


        TimeSpan LocationUpdateDelay { get; set; }

        bool IsMobileDevice { get; }

        /// <summary>
        /// Both user-agent variants take a request and hand a request back, so callers go on with
        /// the returned one.
        /// </summary>
        NetworkRequest SetPlatformUserAgent(NetworkRequest original);
        NetworkRequest SetDefaultUserAgent(NetworkRequest original);

        //native env namespace 
        string NameSpace { get; set; }

        //Network Manager
        NetworkManager NetworkManager { get; set; }

        NetworkRequest NetworkRequest { get; }

        //persistent db to hold ad bundles and state
        DbInstance DbInstance { get; set; }
        System.Threading.Tasks.Task<DbInstance> GetDbSafeAsync();

        //ad managers
        ConcurrentDictionary<string, AdManager> AdManagers { get; set; }
        /// <summary>
        /// The first overload takes no fetch mode; CreateAdManager handles a single placement and
        /// reports success as a bool.
        /// </summary>
        void CreateAdManagers(string ns, string endpoint, params string[] placements);
        void CreateAdManagers(string ns, string endpoint, AdManager.AdFetchMode mode, params string[] placements);
        bool CreateAdManager(string ns, string endpoint, AdManager.AdFetchMode mode, string placement);

        /// <summary>
        /// With the defaults, the call names no placement and rethrow is false; T must be a
        /// DBEntity so the table can reach primary keys and named indexes.
        /// </summary>
        DbTable<T> GetTableSafe<T>(string placement = "",bool rethrow = false) where T : DBEntity;

        DraleRel.shared.Controllers.PreviousUIController PreviousUIController { get; set; }


        DraleRel.adplay.IAdViewPlay AdPlayer { get; }

        DraleRel.shared.Models.Compliance.IGDPRManager GDPRManager { get; }
        DraleRel.shared.Controllers.Mraid.IMraidExpandResizeController MraidExpandResizeController { get; }
        DraleRel.shared.CrossCuttingConcerns.IPersistentSettings PersistentSettings { get; }

        // shared config object instance over whole framework
        ISharedConfig Config { get; set; }

        IDeviceInfo DeviceInfo { get; }
        IDeviceId DeviceId { get; }

        //track first run
        bool IsFirstStart { get; set; }

        bool NeedCleanup { get; }

        bool IsFatal  { get; set; }

        string SDKVersion { get; }

        string PluginName { get; set; }
        string EndPoint { get; set; }

        string[] Placements { get; set; }

        // remove current  ads object
        void Dispose();
    }

}
