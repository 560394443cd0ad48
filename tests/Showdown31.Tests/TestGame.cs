using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ShowdownServer;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Showdown31.Tests
{
    /// <summary>
    /// Starts the game the way the player does (EngineHost.Boot with the game's assembly) in a
    /// data folder of its own, optionally against an in-process server stand-in, and drives it
    /// through ScreenDriver. Game time runs faster than real time; HTTP runs in real time.
    /// </summary>
    public sealed class TestGame : IDisposable
    {
        private const float FrameSeconds = 1f / 30f;
        private readonly string _dataDir;

        public GameServer Server { get; }
        public string ApiUrl { get; }

        public TestGame(bool withServer = false, GameServer sharedServer = null)
        {
            _dataDir = Path.Combine(Path.GetTempPath(), "showdown31-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dataDir);
            Server = sharedServer;
            if (withServer && Server == null)
            {
                Server = StartServer();
            }

            ApiUrl = Server == null ? null : "http://127.0.0.1:" + Server.Port + "/v1";
            Boot();
        }

        public static GameServer StartServer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var server = new GameServer(port);
            server.Start();
            return server;
        }

        public string Screen => ScreenDriver.Render();

        /// <summary>Quits and starts the game again on the same data folder.</summary>
        public void Restart()
        {
            EngineHost.Shutdown();
            Boot();
        }

        public void Run(float seconds)
        {
            for (float t = 0f; t < seconds; t += FrameSeconds)
            {
                Frame();
            }
        }

        /// <summary>Runs frames until the screen shows the text, or fails after the timeout.</summary>
        public string WaitFor(string text, float realSeconds = 10f)
        {
            return WaitUntil(() => Screen.Contains(text, StringComparison.OrdinalIgnoreCase), realSeconds, "\"" + text + "\"");
        }

        public string WaitUntil(Func<bool> condition, float realSeconds = 10f, string what = "the condition")
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed.TotalSeconds > realSeconds)
                {
                    Assert.Fail("Timed out waiting for " + what + ". Screen:\n" + Screen);
                }

                Frame();
            }

            return Screen;
        }

        public void Click(string target)
        {
            ScreenDriver.Click(target);
            Run(0.2f);
        }

        /// <summary>
        /// Clicks again until the screen shows the text: the online panel silently drops a click
        /// while a background request (its room-list refresh) is in flight, as a person would see
        /// and click again.
        /// </summary>
        public string ClickUntil(string target, string text, float realSeconds = 10f)
        {
            var clock = Stopwatch.StartNew();
            for (bool first = true; ; first = false)
            {
                try
                {
                    Click(target);
                }
                catch (InvalidOperationException) when (!first)
                {
                    // The first click went through and the button has gone: keep waiting.
                }

                var wait = Stopwatch.StartNew();
                while (wait.Elapsed.TotalSeconds < 1.5)
                {
                    if (Screen.Contains(text, StringComparison.OrdinalIgnoreCase)) return Screen;
                    Frame();
                }

                if (clock.Elapsed.TotalSeconds > realSeconds)
                {
                    Assert.Fail("Timed out clicking " + target + " for \"" + text + "\". Screen:\n" + Screen);
                }
            }
        }

        public void Type(string field, string text)
        {
            ScreenDriver.Type(field, text);
            Run(0.1f);
        }

        public void Key(string key)
        {
            ScreenDriver.Key(key);
            Run(0.2f);
        }

        public void Dispose()
        {
            EngineHost.Shutdown();
            Environment.SetEnvironmentVariable("SHOWDOWN31_API_URL", null);
            Server?.Stop();
            try
            {
                Directory.Delete(_dataDir, true);
            }
            catch (IOException)
            {
            }
        }

        private void Boot()
        {
            Environment.SetEnvironmentVariable("SHOWDOWN31_API_URL", ApiUrl);
            EngineHost.DataPath = _dataDir;
            EngineHost.Boot(typeof(ShowdownApp).Assembly);
            Run(0.5f);
        }

        private static void Frame()
        {
            EngineHost.Frame(FrameSeconds);
            Thread.Sleep(1);
        }
    }
}
