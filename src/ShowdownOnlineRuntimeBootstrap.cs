/*
 * Installs one persistent object automatically before the first scene loads. That object's Awake
 * turns on running in the background and logs the platform, app version and API address constant
 * once at startup.
 */
using UnityEngine;

namespace Showdown31
{
    /// <summary>
    /// Creates a persistent online runtime object before the first scene loads
    /// and keeps the game running while in the background.
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    public sealed class ShowdownOnlineRuntimeBootstrap : MonoBehaviour
    {
        private const string ProductionApiUrl = "https://api31.showdown.example/v1";

        /// <summary>
        /// Runs automatically before the first scene loads, so no scene needs to contain this
        /// object.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            // Skips creation if an instance already exists, so there is never more than one
            // bootstrap.
            if (FindAnyObjectByType<ShowdownOnlineRuntimeBootstrap>() != null)
            {
                return;
            }

            GameObject bootstrap = new GameObject("31 SHOWDOWN - Online Runtime Bootstrap");
            // Marked to survive scene loads, so the background setting and component live for the
            // whole session.
            DontDestroyOnLoad(bootstrap);
            bootstrap.AddComponent<ShowdownOnlineRuntimeBootstrap>();
        }

        private void Awake()
        {
            // Keeps frames, Update calls and coroutines running while the application window is
            // unfocused.
            Application.runInBackground = true;
            Debug.Log(
                "31 Showdown online runtime ready. " +
                "Platform=" + Application.platform + ", " +
                "Version=" + Application.version + ", " +
                "API=" + ProductionApiUrl);
        }
    }
}
