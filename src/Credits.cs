/*
 * Shows a scrolling credits screen: the text block rises from the bottom of the viewport at 80
 * pixels per second over a gray-tinted background and starts again once it has fully left the top.
 * Update and Draw both consume the one-shot start flag by stamping startTime with the current game
 * time, so whichever of them runs first after start is set fixes where the scroll begins. Update
 * ends the screen by clearing the shared showCredits flag when IsPressed reports the Start button
 * / O key pair. All state is static, and the font, background texture and graphics device come
 * from Game1.globalHelpers.
 */
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;

namespace Asteroids
{
    /// <summary>
    /// Handles the credits.
    /// </summary>
    public class Credits
    {
        /// <summary>
        /// Measured and drawn as one multi-line block, so its widest line sets the scale and its
        /// line count sets how long one scroll pass lasts.
        /// </summary>
        private static string credits = 
            @" Credits 
_________ 

Art:  
         Dana Holt
         Riley Quinn

Music: 
         Morgan Vale 

Sound Effects: 
(usernames on http://www.freesound.org)
         Sam Ortiz
         ripplefx
         humbox
         Glow
         StaticHunter
         FXLab
         nightpulse
         Lee Carter

Game Design:
         Jordan Reyes

Programmers: 
         Jordan Reyes
         Casey Brooks
         Taylor Marsh
";

        /// <summary>
        /// Game time in seconds at which the current scroll pass began; the vertical offset is the
        /// time elapsed since then multiplied by 80.
        /// </summary>
        public static double startTime = 0;
        /// <summary>
        /// One-shot request to restart the scroll: the next Update or Draw copies the current game
        /// time into startTime and clears it.
        /// </summary>
        public static bool start = false;


        /// <summary>
        /// Updates the credits and returns from them when Start is pressed.
        /// </summary>
        /// <param name="gameTime"></param>
        public static void Update(GameTime gameTime)
        {
            // Handled here as well as in Draw, so a restart takes effect no matter which of the
            // two runs first.
            if (start)
            {
                startTime = gameTime.TotalGameTime.TotalSeconds;
                start = false;
            }
            if (Game1.globalHelpers.IsPressed(Buttons.Start, Keys.O))
            {
                // Leaving the screen only clears this flag; startTime is left as is, so the next
                // visit resumes the old scroll unless start is set again.
                Game1.globalHelpers.showCredits = false;
            }
        }

        /// <summary>
        /// Draws the Credits
        /// </summary>
        /// <param name="spritebatch"></param>
        /// <param name="gameTime"></param>
        public static void Draw(SpriteBatch spritebatch, GameTime gameTime)
        {
            if (start)
            {
                startTime = gameTime.TotalGameTime.TotalSeconds;
                start = false;
            }
            Vector2 numLinesVector = Game1.globalHelpers.gameFont.MeasureString(credits);
            // Scales the text so its widest line spans 0.8 of half the viewport; Width / 2 is
            // integer division. Example: width 1280 gives 640 * 0.8 = 512, and a measured width of
            // 256 gives a scale of 2.
            float fontScaleFactor = Game1.globalHelpers.graphics.GraphicsDevice.Viewport.Width / 2 * 0.8f / numLinesVector.X;
            // The pass is over once the block has risen the full viewport height plus its own
            // scaled height. Example: height 720 with a scaled text height of 600 wraps after 1320
            // / 80 = 16.5 seconds.
            if ((float)(gameTime.TotalGameTime.TotalSeconds - startTime) * 80 >
                Game1.globalHelpers.graphics.GraphicsDevice.Viewport.Height +
                fontScaleFactor * numLinesVector.Y)
            {
                startTime = gameTime.TotalGameTime.TotalSeconds;
            }
            // At elapsed time 0 the block's top edge sits on the bottom of the viewport, and it
            // moves up 80 pixels per second.
            Vector2 creditsPosition = new Vector2(Game1.globalHelpers.graphics.GraphicsDevice.Viewport.Width / 2,
                Game1.globalHelpers.graphics.GraphicsDevice.Viewport.Height - 
                (float)(gameTime.TotalGameTime.TotalSeconds - startTime) * 80);
            // Stretched over the full viewport bounds, and the gray tint darkens it behind the
            // white text.
            spritebatch.Draw(Game1.globalHelpers.creditsScreen,
                 Game1.globalHelpers.graphics.GraphicsDevice.Viewport.Bounds,
                 Color.Gray);
            // The origin at the text's full unscaled width right-aligns the block on the
            // horizontal centre, so it spans from 0.1 to 0.5 of the viewport width.
            spritebatch.DrawString(Game1.globalHelpers.gameFont, credits,
                creditsPosition,
                Color.White,
                0,
                new Vector2(numLinesVector.X, 0),
                fontScaleFactor,
                SpriteEffects.None,
                0);
            // A fixed prompt that does not scroll, placed 10 pixels right of centre at y = 100, at
            // 0.8 of the credits scale.
            spritebatch.DrawString(Game1.globalHelpers.gameFont, "Press Start To Return",
                new Vector2(Game1.globalHelpers.graphics.GraphicsDevice.Viewport.Width / 2 + 10, 100),
                Color.White,
                0,
                Vector2.Zero,
                fontScaleFactor * 0.8f,
                SpriteEffects.None,
                0);
        }

    }
}
