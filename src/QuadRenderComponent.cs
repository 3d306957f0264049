using Microsoft.Xna.Framework;

namespace Fluids
{
    /// <summary>
    /// Game1 creates it with the game and adds it to Components; it draws nothing of its own.
    /// </summary>
    public class QuadRenderComponent : DrawableGameComponent
    {
        public QuadRenderComponent(Game game)
            : base(game)
        {
        }
    }
}
