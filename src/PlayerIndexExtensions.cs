using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;

namespace Asteroids
{
    /// <summary>
    /// Provides miscellaneous PlayerIndex extensions.
    /// </summary>
    public static class PlayerIndexExtensions
    {
        /// <summary>
        /// Returns whether the player is allowed to buy content.
        /// </summary>
        public static bool CanBuyGame(this PlayerIndex player)
        {
            SignedInGamer gamer = Gamer.SignedInGamers[player];

            // No gamer signed in on this controller means no purchase rights, so the buy prompt
            // and Start-to-buy stay off.
            if (gamer == null)
                return false;

            return gamer.Privileges.AllowPurchaseContent;
        }
    }
}
