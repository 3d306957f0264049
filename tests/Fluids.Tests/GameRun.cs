using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fluids.Tests
{
    /// <summary>
    /// Runs Game1 with its content and stand-ins on a thread of its own, in the X display of
    /// DISPLAY, and drives it with xdotool as a user would. Window coordinates are the game's.
    /// </summary>
    sealed class GameRun : IDisposable
    {
        public Game1 Game;
        public readonly StringWriter Console = new StringWriter();
        public string WindowId;
        readonly ManualResetEventSlim finished = new ManualResetEventSlim();
        Exception error;

        // MonoGame takes the first thread that uses it as its UI thread, so every game runs on this one.
        static readonly BlockingCollection<Action> games = new BlockingCollection<Action>();

        [DllImport("libc.so.6")]
        static extern int setenv(string name, string value, int overwrite);

        static GameRun()
        {
            // Mesa's GLX crashes when SDL opens the display a second time in one process; EGL does
            // not. MonoGame keeps some GL entry points from the first game, so the GL libraries stay
            // loaded between games.
            setenv("SDL_VIDEO_X11_FORCE_EGL", "1", 1);
            foreach (string library in new[] { "libGLdispatch.so.0", "libEGL.so.1", "libGL.so.1" })
            {
                NativeLibrary.Load(library);
            }
            new Thread(() =>
            {
                foreach (Action game in games.GetConsumingEnumerable())
                {
                    game();
                }
            }) { IsBackground = true }.Start();
        }
        readonly Snapshot snapshot = new Snapshot();

        public GameRun(bool paid = false)
        {
            if (paid)
            {
                Guide.IsTrialMode = false;
            }
            System.Console.SetOut(TextWriter.Synchronized(Console));
            games.Add(() =>
            {
                try
                {
                    using (Game1 game = new Game1())
                    {
                        snapshot.Game = game;
                        game.Components.Add(snapshot);
                        Game = game;
                        game.Run();
                    }
                }
                catch (Exception e)
                {
                    error = e;
                }
                finished.Set();
            });
            Assert.True(Until(() => Game != null && (Game.Window.Title ?? "").StartsWith("Fluid simulation") && Get<float>("Time") > 0.5f, 20));
            WindowId = Xdotool("search --name \"^Fluid simulation\"").Trim();
            Focus(WindowId);
            Xdotool("mousemove " + (Left + 300) + " " + (Top + 180));
            Thread.Sleep(200);
        }

        int Left { get { return Game.Window.ClientBounds.X; } }

        int Top { get { return Game.Window.ClientBounds.Y; } }

        public Fluid Fluid { get { return Get<Fluid>("fluid"); } }

        public T Get<T>(string field)
        {
            return (T)typeof(Game1).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Game);
        }

        public void Set(string field, object value)
        {
            typeof(Game1).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Game, value);
        }

        public Vector4 InkSum()
        {
            Vector4 sum = Vector4.Zero;
            foreach (Vector4 v in Fluid.mp_ink0)
            {
                sum += v;
            }
            return sum;
        }

        public static bool Until(Func<bool> condition, double seconds = 5)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        public static string Xdotool(string args)
        {
            Process process = Process.Start(new ProcessStartInfo("xdotool", args) { RedirectStandardOutput = true });
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        public void Focus(string window)
        {
            Xdotool("windowfocus " + window);
            Thread.Sleep(300);
        }

        /// <summary>The root window: focusing it takes the focus from the game.</summary>
        public static string Root { get { return Xdotool("search --maxdepth 0 --name \"\"").Trim(); } }

        public void Click(int x, int y)
        {
            Xdotool("mousemove " + (Left + x) + " " + (Top + y));
            Thread.Sleep(100);
            Xdotool("mousedown 1");
            Thread.Sleep(150);
            Xdotool("mouseup 1");
            Thread.Sleep(300);
        }

        /// <summary>Relative moves go through XTest, as a real mouse does, and SDL sees them while the button is held.</summary>
        public void Drag(int x, int y, int dx, int dy, int steps = 20)
        {
            Xdotool("mousemove " + (Left + x) + " " + (Top + y));
            Thread.Sleep(100);
            Xdotool("mousedown 1");
            Thread.Sleep(100);
            for (int i = 0; i < steps; i++)
            {
                Xdotool("mousemove_relative -- " + dx + " " + dy);
                Thread.Sleep(40);
            }
            Xdotool("mouseup 1");
            Thread.Sleep(200);
        }

        /// <summary>Held across several frames: a press shorter than a frame is never seen.</summary>
        public void Key(string key)
        {
            Xdotool("keydown " + key);
            Thread.Sleep(150);
            Xdotool("keyup " + key);
            Thread.Sleep(150);
        }

        public bool Exited(double seconds = 10)
        {
            return finished.Wait(TimeSpan.FromSeconds(seconds));
        }

        /// <summary>The colours of the last drawn frame.</summary>
        public Color[] Screen()
        {
            snapshot.Frame = null;
            Assert.True(Until(() => snapshot.Frame != null));
            return snapshot.Frame;
        }

        public void Dispose()
        {
            if (Game != null && !finished.IsSet)
            {
                Game.Exit();
            }
            finished.Wait(TimeSpan.FromSeconds(10));
            Guide.IsTrialMode = true;
            System.Console.SetOut(new StreamWriter(System.Console.OpenStandardOutput()) { AutoFlush = true });
            Assert.Null(error);
        }

        /// <summary>Drawn after Game1's own drawing; keeps a copy of the back buffer.</summary>
        sealed class Snapshot : IGameComponent, IDrawable
        {
            public Game Game;
            public volatile Color[] Frame;

            public int DrawOrder { get { return int.MaxValue; } }

            public bool Visible { get { return true; } }

            public event EventHandler<EventArgs> DrawOrderChanged { add { } remove { } }

            public event EventHandler<EventArgs> VisibleChanged { add { } remove { } }

            public void Initialize()
            {
            }

            public void Draw(GameTime gameTime)
            {
                if (Frame == null)
                {
                    PresentationParameters parameters = Game.GraphicsDevice.PresentationParameters;
                    Color[] data = new Color[parameters.BackBufferWidth * parameters.BackBufferHeight];
                    Game.GraphicsDevice.GetBackBufferData(data);
                    Frame = data;
                }
            }
        }
    }
}
