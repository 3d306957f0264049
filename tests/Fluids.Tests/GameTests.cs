/*
 * Drives Game1 end to end through GameRun. Each test opens a fresh run, acts with keys, clicks and
 * drags in window coordinates, and checks Game1's private fields by reflection. Runs made with
 * paid: true leave trial mode, so icons that trial locks will answer. Cell gives the y centre of
 * an icon, and LeftColumn and RightColumn give the x centres.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Xna.Framework;
using Xunit;

namespace Fluids.Tests
{
    /// <summary>
    /// One test for each thing a user does: Game1 runs under the X display with its content and
    /// stand-ins, and is driven with the mouse and keys. Cells of the icon columns are 80x80, 72 px
    /// apart from y = 2.
    /// </summary>
    public class GameTests
    {
        const int LeftColumn = 42, RightColumn = 560;

        static int Cell(int n)
        {
            // Icon n spans 2 + 72n to 82 + 72n, so its centre is 42 + 72n; Cell(4) is 330.
            return 42 + 72 * n;
        }

        // The overlay's buttons answer once it has faded in past half.
        static void OpenOverlay(GameRun run)
        {
            run.Click(RightColumn, Cell(4));
            Assert.True(GameRun.Until(() => run.Get<float>("OverlayAlpha") > 0.5f));
        }

        [Fact]
        public void StartCountsFramesInTheTitleAndEscapeExitsJoiningTheWorker()
        {
            using (GameRun run = new GameRun())
            {
                // The pattern needs three spaces and a count with no leading zero, so a title
                // showing 0 fps never passes.
                Assert.True(GameRun.Until(() => Regex.Match(run.Game.Window.Title, @"^Fluid simulation   ([1-9]\d*)fps$").Success));
                Thread worker = run.Get<Thread>("fluidUpdateThread");
                Assert.True(worker.IsAlive);

                run.Key("Escape");
                Assert.True(run.Exited());
                // This is checked straight after Exited, so the worker must have ended by the time
                // the game's thread finished.
                Assert.False(worker.IsAlive);
            }
        }

        [Fact]
        public void PaintingPutsInkOfTheCurrentColourThatFlows()
        {
            using (GameRun run = new GameRun())
            {
                // Twenty relative moves of (10, 2) drag from (150, 180) to (350, 220). The
                // starting colour is red, so only X carries ink.
                run.Drag(150, 180, 10, 2);
                Vector4 ink = run.InkSum();
                Assert.True(ink.X > 0.5f);
                Assert.Equal(0, ink.Y);
                Vector4[] before = (Vector4[])run.Fluid.mp_ink0.Clone();
                Thread.Sleep(300);
                // The worker keeps stepping the grid, so 300 ms later the ink must have changed.
                Assert.NotEqual(before, run.Fluid.mp_ink0);
            }
        }

        [Fact]
        public void KeysAndLeftColumnPickTheColour()
        {
            // The run is paid, since in trial the third to fifth left icons leave the colour
            // unchanged.
            using (GameRun run = new GameRun(paid: true))
            {
                run.Key("F2");
                Assert.Equal(new Vector4(0, 1, 0, 1), run.Get<Vector4>("currentColor"));
                run.Key("F3");
                Assert.Equal(new Vector4(0, 0, 1, 1), run.Get<Vector4>("currentColor"));
                run.Key("F1");
                Assert.Equal(new Vector4(1, 0, 0, 1), run.Get<Vector4>("currentColor"));

                Vector4[] colours = { new Vector4(1, 0, 0, 1), new Vector4(0, 1, 0, 1), new Vector4(0, 0, 1, 1), new Vector4(1, 1, 0, 1), new Vector4(1, 0, 1, 1) };
                // Counting down makes each click pick a colour other than the one before, starting
                // from the red that F1 set, so a missed click would show.
                for (int n = 4; n >= 0; n--)
                {
                    run.Click(LeftColumn, Cell(n));
                    Assert.Equal(n, run.Get<int>("Colour"));
                    Assert.Equal(colours[n], run.Get<Vector4>("currentColor"));
                }
            }
        }

        [Fact]
        public void PushMovesTheFluidAndAddsNoInk()
        {
            using (GameRun run = new GameRun())
            {
                run.Click(RightColumn, Cell(2));
                // The third right icon, at y 186, selects push, which is Colour 7.
                Assert.Equal(7, run.Get<int>("Colour"));
                // r first clears any ink, so a zero sum after the drag shows that the push added
                // none.
                run.Key("r");
                run.Drag(150, 180, 10, 2);
                Assert.Equal(Vector4.Zero, run.InkSum());
                Assert.Contains(run.Fluid.mp_xv0, v => v != 0);
            }
        }

        [Fact]
        public void EraserRemovesInkOfEveryColour()
        {
            using (GameRun run = new GameRun(paid: true))
            {
                // Pausing keeps the painted ink in place, so the eraser is measured on the same
                // cells.
                run.Key("space");
                Assert.False(run.Fluid.update);
                run.Key("F2");
                run.Drag(150, 180, 10, 0);
                float green = run.InkSum().Y;
                Assert.True(green > 0.5f);

                // Red is picked before the eraser, yet the green ink still drops below half.
                run.Key("F1");
                run.Click(RightColumn, Cell(1));
                Assert.Equal(6, run.Get<int>("Colour"));
                run.Drag(150, 180, 10, 0);
                Assert.True(run.InkSum().Y < green / 2);
            }
        }

        [Fact]
        public void KeyRAndTopRightCellReset()
        {
            using (GameRun run = new GameRun(paid: true))
            {
                run.Drag(150, 180, 10, 2);
                Assert.NotEqual(Vector4.Zero, run.InkSum());
                run.Key("r");
                Assert.Equal(Vector4.Zero, run.InkSum());

                run.Drag(150, 180, 10, 2);
                Assert.NotEqual(Vector4.Zero, run.InkSum());
                run.Click(RightColumn, Cell(0));
                Assert.True(GameRun.Until(() => run.InkSum() == Vector4.Zero));
            }
        }

        [Fact]
        public void SpaceAndFourthRightCellPause()
        {
            using (GameRun run = new GameRun())
            {
                run.Key("space");
                Assert.False(run.Fluid.update);
                run.Key("space");
                Assert.True(run.Fluid.update);
                // Cell(3), at y 258, pauses from the running state that the second space left.
                run.Click(RightColumn, Cell(3));
                Assert.False(run.Fluid.update);
            }
        }

        [Fact]
        public void FifthRightCellFadesTheOverlayInAndEscapeClosesIt()
        {
            using (GameRun run = new GameRun())
            {
                run.Click(RightColumn, Cell(4));
                Assert.True(run.Get<bool>("ShowOverlay"));
                Assert.True(GameRun.Until(() => run.Get<float>("OverlayAlpha") == 1));

                run.Key("Escape");
                Assert.False(run.Get<bool>("ShowOverlay"));
                Assert.True(GameRun.Until(() => run.Get<float>("OverlayAlpha") == 0));
                // With the overlay open, Escape only closes it, so the game must still be running
                // half a second later.
                Assert.False(run.Exited(0.5));
            }
        }

        [Fact]
        public void QualityButtonsRebuildTheGrid()
        {
            using (GameRun run = new GameRun())
            {
                OpenOverlay(run);

                // The worker steps whatever grid the field holds: it must never see one before Init.
                // The field is read through one FieldInfo rather than run.Fluid, whose lookup on
                // each read polls too slowly to catch that moment reliably.
                bool clicking = true, bare = false;
                FieldInfo field = typeof(Game1).GetField("fluid", BindingFlags.NonPublic | BindingFlags.Instance);
                Thread watcher = new Thread(() =>
                {
                    while (Volatile.Read(ref clicking))
                    {
                        // This is set if any read finds a Fluid whose ink array is still null,
                        // that is, a grid stored before Init ran.
                        bare |= ((Fluid)field.GetValue(run.Game)).mp_ink0 == null;
                    }
                });
                watcher.Start();
                for (int k = 1; k <= 5; k++)
                {
                    // Button k sits at x 125 + 70(k - 1) + 35, so the centres are 160, 230, 300,
                    // 370 and 440, all on y 281.
                    run.Click(125 + (k - 1) * 70 + 35, 281);
                    Assert.Equal(k, run.Get<int>("Quality"));
                    // Quality k gives a grid 10 + 10k cells wide, 20 to 60 across the buttons, and
                    // the drawing's colour buffer must match the new cell count.
                    Assert.Equal(10 + 10 * k, run.Fluid.m_w);
                    Assert.Equal(run.Fluid.mp_ink0.Length, run.Get<Color[]>("inkColors").Length);
                }
                Volatile.Write(ref clicking, false);
                watcher.Join();
                Assert.False(bare);
                Thread.Sleep(300);
                Assert.False(run.Exited(0));
            }
        }

        [Fact]
        public void GlowButtonTogglesAdditiveDrawing()
        {
            using (GameRun run = new GameRun())
            {
                OpenOverlay(run);
                // (461, 159) is the glow button; two clicks turn Alternate on and then off.
                run.Click(461, 159);
                Assert.True(run.Get<bool>("Alternate"));
                run.Click(461, 159);
                Assert.False(run.Get<bool>("Alternate"));
            }
        }

        [Fact]
        public void FeedbackOpensTheComposerAndTheGameComesBack()
        {
            using (GameRun run = new GameRun())
            {
                OpenOverlay(run);
                run.Click(300, 80);
                // The composer writes the draft to the console, which GameRun captures, so the
                // recipient and subject are checked in its text.
                Assert.Contains("to games@studio.example, subject Regarding Liquid Physics", run.Console.ToString());
                Assert.False(run.Get<bool>("Alternate"));

                // Focus goes to the root window and back, as when the composer hands control back.
                // Escape must then still reach the game and close the overlay.
                run.Focus(GameRun.Root);
                run.Focus(run.WindowId);
                run.Key("Escape");
                Assert.False(run.Get<bool>("ShowOverlay"));
                Assert.True(GameRun.Until(() => run.Get<float>("OverlayAlpha") == 0));
            }
        }

        [Fact]
        public void TrialLocksIconsCountsDownAndEndsInTheBuyScreen()
        {
            using (GameRun run = new GameRun())
            {
                // The countdown is written across y = 340. Frames are read until one shows it: once
                // in about 25 runs, the first frame read did not.
                Assert.True(GameRun.Until(() =>
                {
                    Color[] screen = run.Screen();
                    // The back buffer is 600 px wide, so this checks row 340 from x 150 to 449 for
                    // a strongly red pixel.
                    return Enumerable.Range(150, 300).Any(x => screen[x + 340 * 600].R > 200);
                }));

                run.Drag(150, 180, 10, 2);
                // In trial these clicks change nothing: the third to fifth left icons keep red,
                // the eraser leaves Colour at 0, and the reset icon leaves the ink.
                run.Click(LeftColumn, Cell(2));
                run.Click(LeftColumn, Cell(3));
                run.Click(LeftColumn, Cell(4));
                Assert.Equal(new Vector4(1, 0, 0, 1), run.Get<Vector4>("currentColor"));
                run.Click(RightColumn, Cell(1));
                Assert.Equal(0, run.Get<int>("Colour"));
                run.Click(RightColumn, Cell(0));
                Assert.NotEqual(Vector4.Zero, run.InkSum());

                // The r key still clears in trial. Time is then set to 59, so the buy screen comes
                // up within Until's five seconds.
                run.Key("r");
                run.Set("Time", 59f);
                Assert.True(GameRun.Until(() => run.Get<bool>("ShowBuy")));
                run.Drag(150, 180, 10, 2);
                Assert.Equal(Vector4.Zero, run.InkSum());

                // The button at (181, 282) only writes the marketplace line and leaves the buy
                // screen up. The one at (418, 282) quits the game.
                run.Click(181, 282);
                Assert.Contains("Marketplace", run.Console.ToString());
                Assert.True(run.Get<bool>("ShowBuy"));
                run.Click(418, 282);
                Assert.True(run.Exited());
            }
        }

        [Fact]
        public void AnalyticsStartsOnLoadAndStopsOnDeactivationAndExit()
        {
            using (GameRun run = new GameRun())
            {
                Assert.Contains("Analytics: session started", run.Console.ToString());
                // Focusing the root window deactivates the game, which stops the analytics session
                // once. Exiting stops it a second time.
                run.Focus(GameRun.Root);
                Assert.Single(Regex.Matches(run.Console.ToString(), "session stopped"));
                run.Focus(run.WindowId);
                run.Key("Escape");
                Assert.True(run.Exited());
                Assert.Equal(2, Regex.Matches(run.Console.ToString(), "session stopped").Count);
            }
        }
    }
}
