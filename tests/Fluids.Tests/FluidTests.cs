/*
 * Tests Fluid on its own, with no window. Make gives a grid whose public terms all stay at their
 * defaults of zero, so only what a test sets does anything, and MakeTuned copies the game's tuning
 * onto it. Each test seeds ink or velocity with AddValue, steps Update with dt 0.04 and reads the
 * public arrays directly. InkCentreX turns the red channel into a mean column, so drift of ink can
 * be measured.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.Xna.Framework;
using Xunit;

namespace Fluids.Tests
{
    public class FluidTests
    {
        static Fluid Make(int side)
        {
            Fluid fluid = new Fluid(null);
            fluid.Init(side, side);
            return fluid;
        }

        // The tuning the game gives every grid, read from Game1.InitFluid itself.
        static Fluid MakeTuned(int side)
        {
            Fluid fluid = Make(side);
            // GetUninitializedObject skips Game1's constructor, so the non-public InitFluid runs
            // without a window or graphics device being made.
            object game = RuntimeHelpers.GetUninitializedObject(typeof(Game1));
            typeof(Game1).GetMethod("InitFluid", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(game, new object[] { fluid });
            return fluid;
        }

        static float InkCentreX(Fluid fluid)
        {
            float mass = 0, moment = 0;
            for (int i = 0; i < fluid.mp_ink0.Length; i++)
            {
                mass += fluid.mp_ink0[i].X;
                // i % m_w is the cell's column. With no red ink, mass stays 0 and the result is
                // 0/0, NaN, which fails any range check.
                moment += fluid.mp_ink0[i].X * (i % fluid.m_w);
            }
            return moment / mass;
        }

        [Fact]
        public void InkInAMovingFluidIsCarriedDownstream()
        {
            Fluid fluid = Make(20);
            fluid.m_ink_advection = 10;
            // Only ink advection is on. Each step moves ink 0.5 * 0.04 * 10 = 0.2 cells, so ten
            // steps carry the centre from 5 to about 7.
            Array.Fill(fluid.mp_xv0, 0.5f);
            fluid.AddValue(fluid.mp_ink0, 5, 10, Vector4.One);
            for (int n = 0; n < 10; n++)
            {
                fluid.Update(0.04f);
            }
            Assert.InRange(InkCentreX(fluid), 6.5f, 7.5f);
        }

        [Fact]
        public void APushMovesInkThatIsThere()
        {
            Fluid fluid = MakeTuned(40);
            fluid.AddValue(fluid.mp_ink0, 15, 20, Vector4.One);
            // the push stamp: ten by ten samples over ten cells around the finger
            for (float i = -0.5f; i < 0.5f; i += 0.1f)
            {
                for (float j = -0.5f; j < 0.5f; j += 0.1f)
                {
                    fluid.AddValue(fluid.mp_xv0, 15 + i * 10, 20 + j * 10, 0.05f);
                }
            }
            for (int n = 0; n < 20; n++)
            {
                fluid.Update(0.04f);
            }
            // The centre starts at 15 and must end more than one column to the right, so the tuned
            // terms let the pushed velocity carry the ink.
            Assert.True(InkCentreX(fluid) > 16);
        }

        [Fact]
        public void ResetClearsAndUpdateFalseChangesNothing()
        {
            Fluid fluid = MakeTuned(20);
            fluid.AddValue(fluid.mp_ink0, 10, 10, Vector4.One);
            fluid.AddValue(fluid.mp_xv0, 10, 10, 1);
            fluid.AddValue(fluid.mp_yv0, 10, 10, 1);
            // With update false, Update returns right after its reset check, and no reset is
            // pending, so both arrays must still match their copies element by element.
            fluid.update = false;
            Vector4[] ink = (Vector4[])fluid.mp_ink0.Clone();
            float[] xv = (float[])fluid.mp_xv0.Clone();
            fluid.Update(0.04f);
            Assert.Equal(ink, fluid.mp_ink0);
            Assert.Equal(xv, fluid.mp_xv0);

            fluid.Reset();
            Assert.All(fluid.mp_ink0, v => Assert.Equal(Vector4.Zero, v));
            Assert.All(fluid.mp_xv0.Concat(fluid.mp_yv0), v => Assert.Equal(0, v));
        }

        // The game resets from its own thread while the worker steps the grid.
        [Fact]
        public void ResetHoldsWhileTheWorkerSteps()
        {
            Fluid fluid = MakeTuned(40);
            bool stop = false;
            Thread worker = new Thread(() =>
            {
                while (!Volatile.Read(ref stop))
                {
                    fluid.Update(0.04f);
                }
            });
            worker.Start();
            int kept = 0;
            for (int k = 0; k < 100; k++)
            {
                // A round counts as kept if any cell is non-zero 5 ms after Reset, as happens if a
                // swap brought the filled buffer back after the clear.
                Array.Fill(fluid.mp_ink0, Vector4.One);
                Thread.Sleep(2);
                fluid.Reset();
                Thread.Sleep(5);
                kept += fluid.mp_ink0.Any(v => v != Vector4.Zero) ? 1 : 0;
            }
            Volatile.Write(ref stop, true);
            worker.Join();
            Assert.Equal(0, kept);
        }

        [Fact]
        public void AddValueSplitsOverFourCellsAndDropsWhatFallsOff()
        {
            Fluid fluid = Make(10);
            fluid.AddValue(fluid.mp_xv0, 2.25f, 3.5f, 1);
            // x 2.25 and y 3.5 give fx 0.25 and fy 0.5: (1 - 0.25) * 0.5 = 0.375 for the left
            // cells and 0.25 * 0.5 = 0.125 for the right.
            Assert.Equal(0.375f, fluid.mp_xv0[2 + 3 * 10], 5);
            Assert.Equal(0.125f, fluid.mp_xv0[3 + 3 * 10], 5);
            Assert.Equal(0.375f, fluid.mp_xv0[2 + 4 * 10], 5);
            Assert.Equal(0.125f, fluid.mp_xv0[3 + 4 * 10], 5);

            // x -0.5 floors to -1 with fx 0.5, and y 9 gives fy 0. Half lands off the grid and is
            // dropped, and half lands in (0, 9), so the grid sums to 0.5.
            fluid.AddValue(fluid.mp_ink0, -0.5f, 9, Vector4.One);
            Assert.Equal(new Vector4(0.5f), fluid.mp_ink0[0 + 9 * 10]);
            Assert.Equal(new Vector4(0.5f), fluid.mp_ink0.Aggregate(Vector4.Zero, (a, b) => a + b));
        }

        [Fact]
        public void RemoveValueStopsAtZero()
        {
            Fluid fluid = Make(10);
            fluid.mp_ink0[4 + 4 * 10] = new Vector4(0.1f, 0.5f, 0, 1);
            // At whole coordinates all the weight falls on (4, 4): (0.1, 0.5, 0, 1) - 0.3 is
            // (-0.2, 0.2, -0.3, 0.7), clamped to (0, 0.2, 0, 0.7).
            fluid.RemoveValue(fluid.mp_ink0, 4, 4, new Vector4(0.3f));
            Assert.Equal(0, fluid.mp_ink0[4 + 4 * 10].X);
            Assert.Equal(0.2f, fluid.mp_ink0[4 + 4 * 10].Y, 5);
            Assert.Equal(0, fluid.mp_ink0[4 + 4 * 10].Z);
            Assert.Equal(0.7f, fluid.mp_ink0[4 + 4 * 10].W, 5);
        }

        [Theory]
        [InlineData(20)]
        [InlineData(60)]
        public void StaysFiniteWithTheGamesTuning(int side)
        {
            Fluid fluid = MakeTuned(side);
            for (int n = 0; n < 2000; n++)
            {
                // For 100 steps the source moves side/200 cells a step from side/4 (integer
                // division), so for side 20 it goes from 5 to 14.9 along row 10. After 1900 free
                // steps, velocity must stay within ±10 and each ink length within 100.
                if (n < 100)
                {
                    // a drag across the middle, as the finger gives it
                    fluid.AddValue(fluid.mp_xv0, side / 4 + n * side / 200f, side / 2, 0.3f);
                    fluid.AddValue(fluid.mp_yv0, side / 4 + n * side / 200f, side / 2, 0.1f);
                    fluid.AddValue(fluid.mp_ink0, side / 4 + n * side / 200f, side / 2, Vector4.One);
                }
                fluid.Update(0.04f);
            }
            Assert.All(fluid.mp_xv0.Concat(fluid.mp_yv0), v => Assert.InRange(v, -10, 10));
            Assert.All(fluid.mp_ink0, v => Assert.InRange(v.Length(), 0, 100));
        }
    }
}
