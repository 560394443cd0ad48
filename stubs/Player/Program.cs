// Stand-in of the Unity player (the host) for this project: boots the game's scripts, runs their frames in
// real time, prints the screen as text (ScreenDriver) and feeds it the commands typed on stdin.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// Unlike the Unity player, whose frames keep running while input arrives, frames here run only
    /// in the loop between commands, and no frame runs while a command is being carried out. Each
    /// frame waits until 1/60 s after the previous one and gets the measured gap as its delta.
    /// After a click, type, slide or key, at least five frames and 0.3 s pass before the screen is
    /// printed. The loop stops when stdin ends, on quit, or when the game asks to quit, and then
    /// the engine is shut down.
    /// </summary>
    internal static class Program
    {
        private const double FrameSeconds = 1.0 / 60.0;
        private const double SettleSeconds = 0.3;
        private const int SettleFrames = 5;
        private const int StartFrames = 10;

        private const string Help =
            "Commands:\n"
            + "  click <label|name|number>   press a button (or flip a toggle)\n"
            + "  type <field> = <text>       fill an input field (placeholder or name)\n"
            + "  slide <name> <value>        set a slider\n"
            + "  key <KeyName>               press a key (Escape, P, Return, ...)\n"
            + "  wait <seconds>              let the game run, then show the screen\n"
            + "  show                        show the screen\n"
            + "  help                        this text\n"
            + "  quit                        leave";

        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static double _lastFrame;

        private static int Main(string[] args)
        {
            Console.OutputEncoding = Encoding.UTF8;
            EngineHost.Boot(typeof(Showdown31.ShowdownApp).Assembly);
            _lastFrame = Clock.Elapsed.TotalSeconds;
            // The first frames are slow (code is compiled as it first runs), so the start-up runs a number
            // of frames besides the time, letting the game reach its first screen before any command.
            RunFor(0.5, StartFrames);
            Show();

            BlockingCollection<string> commands = new BlockingCollection<string>();
            Thread reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                    commands.Add(line);
                commands.CompleteAdding();
            });
            reader.IsBackground = true;
            reader.Start();

            while (!EngineHost.QuitRequested)
            {
                if (commands.TryTake(out string command))
                {
                    if (!Execute(command.Trim()))
                        break;
                    continue;
                }
                if (commands.IsCompleted)
                {
                    Show();
                    break;
                }
                Tick();
            }

            EngineHost.Shutdown();
            return 0;
        }

        /// <summary>Runs one command; false to leave.</summary>
        private static bool Execute(string command)
        {
            if (command.Length == 0)
                return true;
            int space = command.IndexOf(' ');
            string verb = (space < 0 ? command : command.Substring(0, space)).ToLowerInvariant();
            string rest = space < 0 ? string.Empty : command.Substring(space + 1).Trim();
            try
            {
                switch (verb)
                {
                    case "click":
                        ScreenDriver.Click(rest);
                        Settle();
                        break;
                    case "type":
                    {
                        int equals = rest.IndexOf('=');
                        if (equals < 0)
                            throw new InvalidOperationException("Use: type <field> = <text>");
                        ScreenDriver.Type(rest.Substring(0, equals).Trim(), rest.Substring(equals + 1).Trim());
                        Settle();
                        break;
                    }
                    case "slide":
                    {
                        int last = rest.LastIndexOf(' ');
                        if (last < 0 || !float.TryParse(rest.Substring(last + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                            throw new InvalidOperationException("Use: slide <name> <value>");
                        ScreenDriver.SetSlider(rest.Substring(0, last).Trim(), value);
                        Settle();
                        break;
                    }
                    case "key":
                        ScreenDriver.Key(rest);
                        Settle();
                        break;
                    case "wait":
                    {
                        if (!double.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds) || seconds < 0)
                            throw new InvalidOperationException("Use: wait <seconds>");
                        RunFor(seconds, 1);
                        Show();
                        break;
                    }
                    case "show":
                        Show();
                        break;
                    case "help":
                        Console.WriteLine(Help);
                        break;
                    case "quit":
                    case "exit":
                        return false;
                    default:
                        Console.WriteLine("! Unknown command '" + verb + "'. Type help.");
                        break;
                }
            }
            catch (Exception error)
            {
                Console.WriteLine("! " + error.Message);
            }
            return true;
        }

        private static void Settle()
        {
            RunFor(SettleSeconds, SettleFrames);
            Show();
        }

        private static void Show()
        {
            Console.Write("---- screen ----\n" + ScreenDriver.Render());
            Console.Out.Flush();
        }

        /// <summary>Runs frames for the time given and at least the number of frames given.</summary>
        private static void RunFor(double seconds, int minFrames)
        {
            double end = Clock.Elapsed.TotalSeconds + seconds;
            for (int frame = 0; (frame < minFrames || Clock.Elapsed.TotalSeconds < end) && !EngineHost.QuitRequested; frame++)
                Tick();
        }

        /// <summary>Waits for the next frame's time, then runs one frame with the real time passed.</summary>
        private static void Tick()
        {
            double wait = _lastFrame + FrameSeconds - Clock.Elapsed.TotalSeconds;
            if (wait > 0)
                Thread.Sleep(TimeSpan.FromSeconds(wait));
            double now = Clock.Elapsed.TotalSeconds;
            float delta = (float)(now - _lastFrame);
            _lastFrame = now;
            try
            {
                EngineHost.Frame(delta);
            }
            catch (Exception error)
            {
                Console.Error.WriteLine(error);
            }
        }
    }
}
