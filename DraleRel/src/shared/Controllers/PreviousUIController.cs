/*
 * Saves and restores the UI around an ad, one entry per placement. RememberOldUI records either
 * the ad container's content plus the app's current content, or, when there is no container, the
 * app's content flagged as full screen from the start. SwitchToFullScreen later flags a remembered
 * placement as full screen. RestoreContent uses those flags to decide what to put back, then drops
 * the entry. Entries live in a per-instance concurrent dictionary, and the logger comes from
 * InstanceManager for the namespace given to the constructor.
 */
using System;
using System.Collections.Concurrent;

using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace DraleRel.shared.Controllers
{
    using DraleRel.utils;

    class PreviousUIController
    {
        /// <summary>
        /// PreviousUIContent goes back into the ad's control and AppUIContent goes back to
        /// MiscUtils.CurrentContent. IsFullScreen can change after recording, while
        /// StartedFullScreen keeps its recorded value.
        /// </summary>
        private class OldUIInfo
        {
            internal UIElement PreviousUIContent
            {
                get;
                set;
            }

            internal UIElement AppUIContent
            {
                get;
                set;
            }

            internal bool IsFullScreen
            {
                get;
                set;
            }

            internal bool StartedFullScreen
            {
                get;
                set;
            }
        }

        private string m_nameSpace = null;
        private IDiagnosticLog Log = null;

        private ConcurrentDictionary<string, OldUIInfo> m_previousContent = new ConcurrentDictionary<string, OldUIInfo>();

        public PreviousUIController(string nameSpace)
        {
            m_nameSpace = nameSpace;
            Log = InstanceManager.Environment[m_nameSpace].GetLogger<PreviousUIController>();
        }

        internal void RememberOldUI(string placement, AdConfig config)
        {
            // Any earlier entry for the placement is replaced below, so remembering twice keeps
            // only the newest UI.
            if (!m_previousContent.ContainsKey(placement))
            {
                m_previousContent.TryAdd(placement, null);
            }

            // With a container, its current content is saved for the control, and the app's
            // content is saved in case the ad switches to full screen later.
            if (config.AdContainer != null)
            {
                m_previousContent[placement] = new OldUIInfo()
                {
                    PreviousUIContent = config.AdContainer.Content,
                    AppUIContent = MiscUtils.CurrentContent,
                    IsFullScreen = false,
                    StartedFullScreen = false,
                };
            }
            else
            {
                // With no container, the ad takes over the app's content, so both fields hold that
                // same content.
                m_previousContent[placement] = new OldUIInfo()
                {
                    PreviousUIContent = MiscUtils.CurrentContent,
                    AppUIContent = MiscUtils.CurrentContent,
                    IsFullScreen = true,
                    StartedFullScreen = true,
                };
            }
        }

        internal void RestoreContent(UserControl target, string placement)
        {
            try
            {
                if (m_previousContent.ContainsKey(placement))
                {
                    OldUIInfo info = m_previousContent[placement];

                    // Full-screen ads need the app's content put back too, even when the ad began
                    // inside a container and was switched later. An ad that started full screen
                    // had no container content to put back.
                    if (info.IsFullScreen)
                    {
                        // A container ad that was switched to full screen restores both the
                        // control's content and the app's content.
                        if (target != null && !info.StartedFullScreen)
                        {
                            target.Content = info.PreviousUIContent;

                            MiscUtils.CurrentContent = info.AppUIContent;
                        }
                        else
                        {
                            // An ad that started full screen, or a call with no target, restores
                            // only the app's content.
                            MiscUtils.CurrentContent = info.AppUIContent;
                        }
                    }
                    else
                    {
                        if (target != null)
                        {
                            target.Content = info.PreviousUIContent;
                        }
                        else
                        {
                            // Nothing is restored here, but the entry is still removed below.
                            Log.Error("Shouldn't be setting app's context back;  Ad should be running inside control!");
                        }
                    }

                    OldUIInfo item;
                    // Removing the entry makes a second restore for the same placement log an
                    // error instead of restoring again.
                    m_previousContent.TryRemove(placement, out item);
                }
                else
                {
                    Log.Error(string.Format("Couldn't restore placement {0}", placement));
                }
            }
            catch(Exception ex)
            {
                // If an exception is thrown before the removal, the entry stays in the dictionary.
                Log.Error(ex.ToString());
            }
        }

        internal void SwitchToFullScreen(string placement)
        {
            if (m_previousContent.ContainsKey(placement))
            {
                // This changes the stored object in place. For a container ad, StartedFullScreen
                // stays false, which steers RestoreContent to restore both contents.
                m_previousContent[placement].IsFullScreen = true;
            }
            else
            {
                Log.Error(string.Format("Couldn't switch placement {0} to full screen", placement));
            }
        }
    }
}
