/*
 * Raises the ad-playable event for a placement only when the new status differs from the last
 * status sent for that placement, so repeated reports of the same status are dropped. A static
 * dictionary keeps the last status per placement. One static lock serializes both notifying and
 * forgetting. ForgetLastStatus clears a placement, so its next notification fires whatever its
 * status.
 */
using System;
using System.Collections.Concurrent;

namespace DraleRel.shared.Controllers
{
    class OnAdPlayableChangedController
    {
        static object s_lockObject = new object();

        private class LastNotificationInfo
        {
            public bool m_status;
        }
        static ConcurrentDictionary<string, LastNotificationInfo> s_previousNotifications = new ConcurrentDictionary<string, LastNotificationInfo>();

        internal static bool NotifyAdLoadStateChanged(ZentezaAd zentezaAd, EventHandler<AdPlayableEventArgs> onAdPlayableChanged, string placement, bool status)
        {
            lock (s_lockObject)
            {
                // A null handler returns false and records nothing, so the next call with a
                // handler still fires.
                if (onAdPlayableChanged == null)
                {
                    return false;
                }

                LastNotificationInfo lastNotificationInfo;
                // A placement that was never notified, or was forgotten, always fires.
                if (s_previousNotifications.TryGetValue(placement, out lastNotificationInfo))
                {
                    if (lastNotificationInfo.m_status == status)
                    {
                        return false;
                    }
                }

                // The handler runs inside the lock, and the status is recorded only after it
                // returns. If the handler throws, nothing is recorded and the same status fires
                // again next time.
                onAdPlayableChanged(zentezaAd, new AdPlayableEventArgs(status, placement));

                var newInfo = new LastNotificationInfo
                {
                    m_status = status
                };

                s_previousNotifications.AddOrUpdate(placement, newInfo, (key, oldValue) =>
                {
                    return newInfo;
                });

                return true;
            }
        }

        internal static void ForgetLastStatus(string placement)
        {
            lock (s_lockObject)
            {
                LastNotificationInfo value;
                s_previousNotifications.TryRemove(placement, out value);
            }
        }
    }
}
