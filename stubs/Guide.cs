// Stand-in for the phone's marketplace (XNA's GamerServices Guide), which MonoGame does not have.
// The game is never bought here: IsTrialMode answers true, and only a test's own call may set it.
using System;

namespace Microsoft.Xna.Framework.GamerServices
{
    public static class Guide
    {
        public static bool IsTrialMode { get; internal set; } = true;

        public static bool IsVisible { get { return false; } }

        public static void ShowMarketplace(PlayerIndex player)
        {
            Console.WriteLine("Marketplace: would open for " + player + "; nothing is bought here.");
        }
    }
}
