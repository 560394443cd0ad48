// Stand-in of Unity's Application, Time, Input, Debug, Screen and GUIUtility for running the game's scripts outside Unity.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXPlayer = 1,
        WindowsPlayer = 2,
        LinuxPlayer = 13
    }

    public static class Application
    {
        /// <summary>EngineHost.DataPath.</summary>
        public static string persistentDataPath => EngineHost.DataPath;

        /// <summary>The program's folder (it holds Resources/ as a project's Assets folder would).</summary>
        public static string dataPath => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");

        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer
            : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer
            : RuntimePlatform.LinuxPlayer;

        /// <summary>
        /// Fixed in this stub, whereas Unity returns the version set in the project's Player
        /// Settings.
        /// </summary>
        public static string version => "1.0";

        /// <summary>
        /// Only stored here; in Unity it decides whether the player keeps running while its window
        /// is unfocused.
        /// </summary>
        public static bool runInBackground { get; set; }

        public static bool isMobilePlatform => false;

        /// <summary>Sets EngineHost.QuitRequested; the host ends the loop.</summary>
        public static void Quit() => EngineHost.QuitRequested = true;
    }

    /// <summary>Game time advanced by EngineHost.Frame; realtimeSinceStartup is the real clock.</summary>
    public static class Time
    {
        private static readonly Stopwatch _clock = Stopwatch.StartNew();

        internal static double UnscaledElapsed;

        public static float unscaledTime => (float)UnscaledElapsed;
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup => (float)_clock.Elapsed.TotalSeconds;
        public static int frameCount { get; private set; }

        internal static void Advance(float deltaSeconds)
        {
            frameCount++;
            unscaledDeltaTime = deltaSeconds;
            UnscaledElapsed += deltaSeconds;
        }

        internal static void Reset()
        {
            UnscaledElapsed = 0;
            unscaledDeltaTime = 0f;
            frameCount = 0;
            _clock.Restart();
        }
    }

    public enum KeyCode
    {
        Return = 13,
        Escape = 27,
        P = 112,
        KeypadEnter = 271,
        RightAlt = 307,
        LeftAlt = 308
    }

    public struct Touch
    {
        public Vector2 position { get; set; }
    }

    /// <summary>Keys come from EngineHost.PressKey and count as pressed during one frame; there is no mouse or touch.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> _keysThisFrame = new HashSet<KeyCode>();

        internal static void BeginFrame(IEnumerable<KeyCode> pressed)
        {
            _keysThisFrame.Clear();
            _keysThisFrame.UnionWith(pressed);
        }

        public static bool GetKey(KeyCode key) => _keysThisFrame.Contains(key);

        /// <summary>
        /// Same test as GetKey, since a key counts for one frame only; in Unity GetKeyDown is true
        /// only in the frame the key went down.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => _keysThisFrame.Contains(key);

        /// <summary>
        /// Always zero here; Unity gives the pointer's position.
        /// </summary>
        public static Vector3 mousePosition => Vector3.zero;

        public static int touchCount => 0;

        public static Touch GetTouch(int index) => throw new ArgumentException("Index out of bounds.");
    }

    /// <summary>Logs to stderr, so stdout stays the player's screen.</summary>
    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message ?? "Null");

        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + (message ?? "Null"));

        public static void LogError(object message) => Console.Error.WriteLine("Error: " + (message ?? "Null"));

        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }

    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        MaximizedWindow = 2,
        Windowed = 3
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }

        public override string ToString() => width + " x " + height;
    }

    /// <summary>A 1920x1080 full-screen window until SetResolution changes it.</summary>
    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

        /// <summary>
        /// A fixed list, built anew on each read, where Unity lists the modes the monitor supports.
        /// </summary>
        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720 },
            new Resolution { width = 1366, height = 768 },
            new Resolution { width = 1600, height = 900 },
            new Resolution { width = 1920, height = 1080 }
        };

        public static Rect safeArea => new Rect(0f, 0f, width, height);

        /// <summary>
        /// Applies at once; Unity applies a resolution change only when the current frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }

        internal static void Reset() => SetResolution(1920, 1080, FullScreenMode.FullScreenWindow);
    }

    public static class GUIUtility
    {
        /// <summary>The clipboard, kept in memory.</summary>
        public static string systemCopyBuffer { get; set; } = string.Empty;
    }
}
