/*
 * Shows the controller layout picture in the middle of the screen and handles input while the menu
 * is Active. Render picks the regular or inverted picture from the global invertY flag each frame.
 * HandleInput can flip that flag, quit the game, restart at the main menu, close the menu or, in
 * trial mode, open the marketplace. Presses are found by comparing the current states passed in
 * with the previous-frame states kept in GlobalHelpers.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
namespace Asteroids
{
    public class HelpMenu
    {
        static Texture2D m_xboxControls = null;
        static Texture2D m_xboxControlsInv = null;
        static Texture2D m_xboxControlsReg = null;
        static public bool Active = false;

        public static void LoadContent(ContentManager content)
        {
            m_xboxControlsReg = content.Load<Texture2D>("Textures/XBox_Controls_Reg");
            m_xboxControlsInv = content.Load<Texture2D>("Textures/XBox_Controls_Inv");
            // This default holds only until the first Render, which reselects from invertY on
            // every call.
            m_xboxControls = m_xboxControlsInv;
        }

        public static void Render(SpriteBatch spriteBatch)
        {
            if (Game1.globalHelpers.invertY)
            {
                m_xboxControls = m_xboxControlsInv;
            }
            else
            {
                m_xboxControls = m_xboxControlsReg;
            }
            Rectangle bounds = Game1.globalHelpers.graphics.GraphicsDevice.Viewport.Bounds;
            // Centres a rectangle two thirds of the viewport in each dimension with a one-sixth
            // margin; on 1280x720 that is x=213, y=120, 853 by 480.
            int x = bounds.Width / 6;
            int y = bounds.Height / 6;
            Rectangle rect = new Rectangle(x,y, (int)(bounds.Width / 1.5f),(int)(bounds.Height / 1.5f));

            spriteBatch.Begin();
            spriteBatch.Draw(m_xboxControls, rect, Color.White);
            // CanBuyGame returns false when no gamer is signed in on that controller, so the
            // prompt appears only for a signed-in gamer allowed to purchase.
            if (Guide.IsTrialMode == true && GlobalHelpers.gs_globalHelpers.currentPlayerController.CanBuyGame())
            {
                spriteBatch.DrawString(Game1.globalHelpers.gameFont, "Press Start To Buy", new Vector2(300f, 550f), Color.White, 0f, Vector2.Zero, 1.5f, SpriteEffects.None, 1f);
            }
            spriteBatch.End();
        }

        public static void HandleInput(GamePadState controllerState, KeyboardState currentKeyState)
        {
            if (!Active)
                return;
            // While Escape or Start is down in the previous frame's state, all input for this
            // frame is ignored.
            if (GlobalHelpers.gs_globalHelpers.lastKeyboardState.IsKeyDown(Keys.Escape))
                return;
            if (GlobalHelpers.gs_globalHelpers.lastGamePadState.IsButtonDown(Buttons.Start)) // start
                return;

            // Every action below requires a non-null networkSession, so with no session
            // HandleInput does nothing; X, Y and Up each act only on the frame they go from up to
            // down.
            if(Game1.globalHelpers.networkSession != null)
            if ((currentKeyState.IsKeyDown(Keys.X) && !GlobalHelpers.gs_globalHelpers.lastKeyboardState.IsKeyDown(Keys.X))
                || (controllerState.IsButtonDown(Buttons.X) && !GlobalHelpers.gs_globalHelpers.lastGamePadState.IsButtonDown(Buttons.X)))
            { // quit game
                Game1.globalHelpers.THEGAME.Exit();
                return;
            }
            
            if(Game1.globalHelpers.networkSession != null)
            if ((currentKeyState.IsKeyDown(Keys.Y) && !GlobalHelpers.gs_globalHelpers.lastKeyboardState.IsKeyDown(Keys.Y))
                || (controllerState.IsButtonDown(Buttons.Y) && !GlobalHelpers.gs_globalHelpers.lastGamePadState.IsButtonDown(Buttons.Y)))
            { // return to main menu
                Active = false;
                Game1.globalHelpers.foundPlayerController = false;
                Game1.globalHelpers.gameManager.RestartAtMenu();

                return;
            }

            if(Game1.globalHelpers.networkSession != null)
            if ((currentKeyState.IsKeyDown(Keys.Up) && !GlobalHelpers.gs_globalHelpers.lastKeyboardState.IsKeyDown(Keys.Up))
                || (controllerState.IsButtonDown(Buttons.DPadUp) && !GlobalHelpers.gs_globalHelpers.lastGamePadState.IsButtonDown(Buttons.DPadUp)))
            { // toggle invert y
                // Flips the flag Render reads, so the next Render shows the other controls
                // picture.
                Game1.globalHelpers.invertY = !Game1.globalHelpers.invertY;
                return;
            }
            // press anything else will return back to menu
            if(Game1.globalHelpers.networkSession != null)
            if (currentKeyState.GetPressedKeys().Length > 0
                || controllerState.IsButtonDown(Buttons.A) || controllerState.IsButtonDown(Buttons.B))
            {
                // Reached by any held key, A or B, including an X, Y or Up still held after the
                // frame it was pressed, since the checks above act only on a new press.
                Active = false;
                return;
            }

            if (Guide.IsTrialMode == true)
            {
                if (GlobalHelpers.gs_globalHelpers.currentPlayerController.CanBuyGame()
                    && Game1.globalHelpers.networkSession != null)
                    if (controllerState.IsButtonDown(Buttons.Start) && GlobalHelpers.gs_globalHelpers.lastGamePadState.IsButtonUp(Buttons.Start))
                    {
                        // Needs Start newly pressed this frame; a Start held from the previous
                        // frame already returned at the top.
                        Guide.ShowMarketplace(Game1.globalHelpers.currentPlayerController);
                    }
            }
        }
    }
}
