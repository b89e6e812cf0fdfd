/*
 * Builds and hands out the single process-wide ZentezaAd. The first successful GetInstance call
 * registers the SDK namespace in InstanceManager and fills its environment (network manager,
 * endpoint, publisher id, plugin tag, UI controller) before creating the ad object. Later calls
 * return that same object, but only if the app id and endpoint match the first ones.
 * ClearZentezaData removes cached folders from local storage. DisposeInstance drops the singleton
 * and clears the environment, so the next GetInstance starts from scratch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation;
using Windows.Foundation.Metadata;
using DraleRel.shared.Controllers;
using System.Threading.Tasks;
using DraleRel.utils;

namespace DraleRel
{
    /// <summary>
    /// Process-wide factory holding one shared ZentezaAd under the fixed namespace; every overload
    /// ends in the two-argument GetInstance.
    /// </summary>
    public sealed class AdFactory : IAdFactoryClass
    {
        /// <summary>
        /// Stays null until the first successful GetInstance and again after DisposeInstance; every
        /// later GetInstance returns this reference.
        /// </summary>
        static ZentezaAd s_instance;
        private const string k_sdkNamespace = "DraleRel";

        /// <summary>
        /// Only these plugin names are written into the environment; any other PluginName is
        /// ignored.
        /// </summary>
        private static string[] validPluginNames = { "unity", "marmalade" };

        /// <summary>
        /// Create instance of DraleRel.
        /// </summary>
        /// <param name="appID">Zenteza APP ID</param>
        /// <param name="placements">List of placements. e.g. ("first_placement", "second_placement") </param>
        /// <returns>Instance of Ad Factory class</returns>
        [Deprecated("This API is deprecated. Just call GetInstance(appID)", DeprecationType.Deprecate, 100990976u)]
        public static ZentezaAd GetInstance(string appID, params string[] placements)
        {
            return GetInstance(appID, new DraleRelConfig(), placements);
        }

        /// <summary>
        /// Create instance of DraleRel.
        /// </summary>
        /// <param name="appID">Zenteza APP ID</param>
        /// <returns></returns>
        public static ZentezaAd GetInstance(string appID)
        {
            return GetInstance(appID, new DraleRelConfig());
        }

        /// <summary>
        /// Create instance of DraleRel.
        /// </summary>
        /// <param name="appID">Zenteza APP ID</param>
        /// <param name="config">SDK initialization parameters</param>
        /// <param name="placements">Unsupported</param>
        /// <returns></returns>
        [Deprecated("This API is deprecated. Just call GetInstance(appID, config)", DeprecationType.Deprecate, 100990976u)]
        public static ZentezaAd GetInstance(string appID, DraleRelConfig config, params string[] placements)
        {
            return GetInstance(appID, config);
        }

        /// <summary>
        /// Create instance of DraleRel.
        /// </summary>
        /// <param name="appID">Zenteza APP ID</param>
        /// <param name="config">SDK initialization parameters</param>
        /// <returns></returns>
        [DefaultOverload]
        public static ZentezaAd GetInstance(string appID, DraleRelConfig config)
        {
            // Reading Application.Current throws outside a XAML app; that exception is turned into
            // NotSupportedException before any state is touched.
            try
            {
                //Check XAML environment
                var windows = Windows.UI.Xaml.Application.Current;
            }
            catch (Exception)
            {
                throw new NotSupportedException("DraleRel does not support environments that does not provide XAML framework");
            }
            var cfg = config == null ? new DraleRelConfig() : config;
            // The configured endpoint is used only when it has both a scheme and a host; otherwise
            // the built-in default address is used.
            var endPoint = (cfg.ApiEndpoint == null || string.IsNullOrEmpty(cfg.ApiEndpoint.Scheme) || string.IsNullOrEmpty(cfg.ApiEndpoint.Host)) ? new Uri("https://ads.api.example") : cfg.ApiEndpoint;

            var sEndPoint = endPoint.OriginalString;
            // An empty or null appID falls back to "zentezaTest"; other ids are trimmed, so " abc
            // " and "abc" count as the same app in the check below.
            var sAppID = String.IsNullOrEmpty(appID) ? "zentezaTest" : appID.Trim();

            //SetupMinimumDiskSpaceRequirements
            SetupMinimumDiskSpaceRequirements(cfg);

            // Disk space limits were applied above on every call, but the rest of the config only
            // takes effect on this first-time path.
            if (s_instance == null)
            {
                //InstanceManager.Environment will be initialized when calling RegisterNameSpace.
                InstanceManager.RegisterNameSpace(k_sdkNamespace, new StandardEnvironment());
                // A cleanup need reported by the environment forces a clean start even if the
                // caller did not ask for one, and a clean start marks the environment as fatal.
                cfg.CleanStart = cfg.CleanStart || InstanceManager.Environment[k_sdkNamespace].NeedCleanup;
                if (cfg.CleanStart)
                {
                    InstanceManager.Environment[k_sdkNamespace].IsFatal = true;
                }

                if (cfg.PluginName != null && validPluginNames.Contains(cfg.PluginName))
                {
                    // Gives a tag such as "unity/5.0" from PluginName and PluginVersion.
                    InstanceManager.Environment[k_sdkNamespace].PluginName = String.Format("{0}/{1}", cfg.PluginName, cfg.PluginVersion);
                }

                InstanceManager.Environment[k_sdkNamespace].NetworkManager = new NetworkManager(k_sdkNamespace, true);
                InstanceManager.Environment[k_sdkNamespace].EndPoint = sEndPoint;
                InstanceManager.Environment[k_sdkNamespace].DeviceId.PublisherId = sAppID;

                InstanceManager.Environment[k_sdkNamespace].PreviousUIController = new PreviousUIController(k_sdkNamespace);

                // This flag is static on DeviceInfo, so it is set once here and shared by the
                // whole process.
                DeviceInfo.s_disableAshwidTracking = cfg.DisableAshwidTracking;

                s_instance = new ZentezaAd(k_sdkNamespace);
            }
            else
            {
                // A second call with a different trimmed app id or endpoint string fails instead
                // of silently returning an instance set up for other values.
                if (!sAppID.Equals(InstanceManager.Environment[k_sdkNamespace].DeviceId.PublisherId)
                    || !sEndPoint.Equals(InstanceManager.Environment[k_sdkNamespace].EndPoint))
                {
                    throw new InvalidOperationException("DraleRel already initialized with different AppID and/or EndPoint.");
                }
                //Do nothing here and return s_instance
            }
            return s_instance;
        }

        /// <summary>
        /// Each limit is copied only when the config sets it; unset values leave
        /// LowDiskSpaceController's current static limits unchanged.
        /// </summary>
        static void SetupMinimumDiskSpaceRequirements(DraleRelConfig cfg)
        {
            if (cfg.MinimumDiskSpaceForInit.HasValue)
            {
                LowDiskSpaceController.MinimumDiskSpaceForInit = cfg.MinimumDiskSpaceForInit.Value;
            }
            if (cfg.MinimumDiskSpaceForAd.HasValue)
            {
                LowDiskSpaceController.MinimumDiskSpaceForAd = cfg.MinimumDiskSpaceForAd.Value;
            }
        }

        /// <summary>
        /// Returns how many subfolders of the namespace folder could not be deleted; 0 means all
        /// were removed.
        /// </summary>
        internal static async Task<int> ClearZentezaData(string nameSpace)
        {
            int fileNotDeleted = 0;
            // GetFolderAsync throws when the folder does not exist, so a missing namespace folder
            // ends this method with an exception rather than a 0 result.
            var namespaceFolder = await Windows.Storage.ApplicationData.Current.LocalFolder.GetFolderAsync( nameSpace );
            if( namespaceFolder != null )
            {
                Windows.Storage.StorageFolder cacheFolder = null;
                try
                {
                    // A missing nested folder of the same name is tolerated by the empty catch and
                    // simply skipped.
                    cacheFolder = await namespaceFolder.GetFolderAsync( nameSpace );
                }
                catch{}

                if( cacheFolder != null )
                {
                    await cacheFolder.DeleteAsync();
                }

                // The listing runs after the nested folder is gone, so it covers only the
                // remaining subfolders; files lying directly in the namespace folder are not
                // deleted.
                var assetsDir = await namespaceFolder.GetFoldersAsync();

                foreach( var dir in assetsDir )
                {
                    try
                    {
                        await dir.DeleteAsync();
                    }
                    catch
                    {
                        // A folder that fails to delete is counted and the loop goes on to the
                        // next one.
                        ++fileNotDeleted;
                    }
                }
            }
            return fileNotDeleted;
        }

        /// <summary>
        /// The named namespace's database is disposed only if it was registered, but the Clear
        /// below empties the environment for every namespace.
        /// </summary>
        internal static void DisposeInstance(string nameSpace = k_sdkNamespace)
        {
            if (s_instance != null) {
                s_instance = null;
            }

            if (InstanceManager.Environment.ContainsKey(nameSpace))
            {
                InstanceManager.Environment[nameSpace].DbInstance.Dispose();
            }

            // With the environment empty, the next GetInstance sees a null instance and registers
            // the namespace again.
            InstanceManager.Environment.Clear();
        }
    }
}
