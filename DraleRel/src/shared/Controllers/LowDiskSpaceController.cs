/*
 * Decides whether the app's local data folder has enough free space for initialization, an ad
 * request, or an ad asset download. Each check first obeys its own static simulate flag, which
 * forces a false result without touching the disk. Otherwise it asks MiscUtils.GetFreeSpace for
 * the local folder's free bytes and compares them with a settable static threshold.
 * GenerallyHaveEnoughDiskSpace requires both ad checks to pass.
 */
using System;
using System.Threading.Tasks;

using DraleRel.utils;

using Windows.Storage;

namespace DraleRel.shared.Controllers
{
    class LowDiskSpaceController
    {
        #region Magic Numbers we don't like...

        internal static double MinimumDiskSpaceForInit { get; set; } = Constants.MINIMUM_BYTES_FOR_INIT; // 50MB
        internal static double MinimumDiskSpaceForAd { get; set; } = Constants.MINIMUM_BYTES_FOR_AD; // 50MB

        #endregion

        /// <summary>
        /// Each flag forces only its matching check to report too little space, and it stays set
        /// until something clears it.
        /// </summary>
        internal static bool s_simulateNotEnoughSpaceForInit = false;
        internal static bool s_simulateNotEnoughSpaceForRequestAd = false;
        internal static bool s_simulateNotEnoughSpaceForAdAsset = false;

        internal async static Task<bool> HaveEnoughSpaceToInitialize()
        {
            if (s_simulateNotEnoughSpaceForInit)
            {
                return false;
            }

            StorageFolder local = ApplicationData.Current.LocalFolder;

            ulong freeSpace = await MiscUtils.GetFreeSpace(local);

            // The ulong free-space value is converted to double for the comparison, and equality
            // counts as enough.
            return freeSpace >= LowDiskSpaceController.MinimumDiskSpaceForInit;
        }

        internal async static Task<bool> HaveEnoughSpaceToRequestAd()
        {
            if (s_simulateNotEnoughSpaceForRequestAd)
            {
                return false;
            }

            StorageFolder local = ApplicationData.Current.LocalFolder;

            ulong freeSpace = await MiscUtils.GetFreeSpace(local);

            return freeSpace >= LowDiskSpaceController.MinimumDiskSpaceForAd;
        }

        internal async static Task<bool> HaveEnoughSpaceToRequestAdAsset()
        {
            if (s_simulateNotEnoughSpaceForAdAsset)
            {
                return false;
            }

            StorageFolder local = ApplicationData.Current.LocalFolder;

            ulong freeSpace = await MiscUtils.GetFreeSpace(local);

            // This uses the same threshold as the ad-request check, so the two checks differ only
            // in which simulate flag they obey.
            return freeSpace >= LowDiskSpaceController.MinimumDiskSpaceForAd;
        }

        internal async static Task<bool> GenerallyHaveEnoughDiskSpace()
        {
            // The checks run in order and stop at the first failure, so a failed request check
            // skips the asset check and its second disk query.
            if (await LowDiskSpaceController.HaveEnoughSpaceToRequestAd() == false)
            {
                return false;
            }

            if (await LowDiskSpaceController.HaveEnoughSpaceToRequestAdAsset() == false)
            {
                return false;
            }

            return true;
        }
    }
}
