/*
 * Runs Game1 until it exits, then disposes it through the using block.
 */
using System;

namespace Fluids
{
    public static class Program
    {
        [STAThread]
        static void Main()
        {
            using (var game = new Game1())
            {
                game.Run();
            }
        }
    }
}
