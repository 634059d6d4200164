/*
 * Draws the match results over a full-screen backdrop and decides what a key press does to leave
 * the screen. Render walks the session's networked gamers and then the AI list once per team,
 * drawing one row per player 36 units apart, with team totals in a fixed row. Every position is
 * given in backdrop pixels and multiplied by the ratio of viewport width to backdrop width, while
 * the text itself is drawn at scale 1. InGame sets both the backdrop's opacity and what dismissing
 * does. LoadContent must run before Render, which divides by the backdrop's width.
 */
using System;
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
    /// End-of-match table: Deviljacks on the left, Hunters on the right, humans
    /// listed before bots.
    /// </summary>
    public class ScoreMenu
    {
        static Texture2D m_backdrop;
        /// <summary>
        /// Cleared by HandleInput on any press that dismisses the table.
        /// </summary>
        public static bool Active;

        /// <summary>
        /// True when the table is shown over a running game: the backdrop is drawn at alpha 192
        /// instead of opaque, and dismissing only hides the table instead of restarting at the
        /// menu.
        /// </summary>
        public static bool InGame;


        public static void LoadContent(ContentManager content)
        {
            m_backdrop = content.Load<Texture2D>("Textures/Game Results");
        }

        public static void Render(SpriteBatch spriteBatch)
        {
            // Layout coordinates are in backdrop pixels. For example, a 1280-wide viewport over a
            // 1920-wide backdrop gives 0.667, which moves the Hunters header from x 1038 to about
            // 692. Only positions scale, not the glyphs.
            float scale = Game1.globalHelpers.graphics.GraphicsDevice.Viewport.Width / (float)m_backdrop.Width;
            spriteBatch.Begin();
            if (InGame)
            {
                // The red tint multiplies the texture's colours and keeps only its red channel;
                // alpha 192 lets the game show through.
                spriteBatch.Draw(m_backdrop, Game1.globalHelpers.graphics.GraphicsDevice.Viewport.Bounds, Color.FromNonPremultiplied(255, 0, 0, 192));
            }
            else
            {
                spriteBatch.Draw(m_backdrop, Game1.globalHelpers.graphics.GraphicsDevice.Viewport.Bounds, Color.FromNonPremultiplied(255, 0, 0, 255));
            }

            float y = 0.0f;

            spriteBatch.DrawString(Game1.globalHelpers.gameFontScore, "Deviljacks", new Vector2(430, 275) * scale, Color.GhostWhite, 0, Vector2.Zero, 1, SpriteEffects.None, 0);
            spriteBatch.DrawString(Game1.globalHelpers.gameFontScore, "Hunters", new Vector2(1038, 275) * scale, Color.GhostWhite, 0, Vector2.Zero, 1, SpriteEffects.None, 0);

            // Team sums held as floats so the ratios divide in floating point; kills and deaths
            // hold the Deviljacks sums, and blueKills and blueDeaths hold the Hunters sums.
            float kills = 0;
            float deaths = 0;
            float blueKills = 0;
            float blueDeaths = 0;

            foreach (NetworkGamer gamer in Game1.globalHelpers.networkSession.AllGamers)
            {
                Player player = gamer.Tag as Player;

                if (player.team == Team.Deviljacks)
                {
                    // Padding to 12 before taking 12 characters keeps Substring in range for short
                    // names, and Trim drops the padding: Bob stays Bob, and a 15-character name
                    // keeps its first 12 characters.
                    string name = player.playerName.PadRight(12);
                    name = name.Substring(0, 12).Trim();
                    spriteBatch.DrawString(Game1.globalHelpers.gameFontScoreBold, name, new Vector2(430, 330 + y) * scale, Color.GhostWhite, 0, Vector2.Zero, 1, SpriteEffects.None, 0);
                    spriteBatch.DrawString(Game1.globalHelpers.gameFontScore, player.kills.ToString(), new Vector2(650, 330 + y) * scale, Color.GhostWhite, 0, Vector2.Zero, 1, SpriteEffects.None, 0);
                    spriteBatch.DrawString(Game1.globalHelpers.gameFontScore, player.deaths.ToString(), new Vector2(750, 330 + y) * scale, Color.GhostWhite, 0, Vector2.Zero, 1, SpriteEffects.None, 0);
                    // The divisor is at least 1, so a player with no deaths shows the kill count
                    // itself: 7 kills and 0 deaths shows 7.00, while 9 kills and 4 deaths shows
                    // 2.25.
                    spriteBatch.DrawString(Game1.globalHelpers.gameFontScore, String.Format("{0:0.00}", (player.kills / Math.Max(1f, player.deaths))), new Vector2(850, 330 + y) * scale, Color.GhostWhite, 0, Vector2.Zero, 1, SpriteEffects.None, 0);
                    kills += player.kills;
                    deaths += player.deaths;
                    y += 36;
                }
            }
            // Null entries in the AI list are skipped. Bot names are drawn whole, without the
            // 12-character cut.
            foreach (Player aiPlayer in Game1.globalHelpers.aiPlayers)
            {
                if (aiPlayer != null && aiPlayer.team == Team.Deviljacks)
                {
                    spriteBatch.DrawString(Game1.globalHelpers.gameFontScoreBold, aiPlayer.playerName, new Vector2(430, 330 + y) * scale, Color.GhostWhite, 0, Vector2.Zero, 1, SpriteEffects.None, 0);
                    spriteBatch.DrawString(Game1.globalHelpers.gameFontScore, aiPlayer.kills.ToString(), new Vector2(650, 330 + y) * scale, Color.GhostWhite, 0, Vector2.Zero, 1, SpriteEffects.None, 0);
                    spriteBatch.DrawString(Game1.globalHelpers.gameFontScore, aiPlayer.deaths.ToString(), new Vector2(750, 330 + y) * scale, Color.GhostWhite, 0, Vector2.Zero, 1, SpriteEffects.None, 0);
                    spriteBatch.DrawString(Game1.globalHelpers.gameFontScore, String.Format("{0:0.00}", (aiPlayer.kills / Math.Max(1f, aiPlayer.deaths))), new Vector2(850, 330 + y) * scale, Color.GhostWhite, 0, Vector2.Zero, 1, SpriteEffects.None, 0);
                    kills += aiPlayer.kills;
                    deaths += aiPlayer.deaths;
                    y += 36;
                }
            }

            // Rows restart at the top for the Hunters column.
            y = 0;

            foreach (NetworkGamer gamer in Game1.globalHelpers.networkSession.AllGamers)
            {
                Player player = gamer.Tag as Player;

                if (player.team == Team.Hunters)
                {
                    string name = player.playerName.PadRight(12);
                    name = name.Substring(0, 12).Trim();
                    spriteBatch.DrawString(Game1.globalHelpers.gameFontScoreBold, name, new Vector2(1038, 330 + y) * scale, Color.GhostWhite, 0, Vector2.Zero, 1, SpriteEffects.None, 0);
                    spriteBatch.DrawString(Game1.globalHelpers.gameFontScore, player.kills.ToString(), new Vector2(1258, 330 + y) * scale, Color.GhostWhite, 0, Vector2.Zero, 1, SpriteEffects.None, 0);
                    spriteBatch.DrawString(Game1.globalHelpers.gameFontScore, player.deaths.ToString(), new Vector2(1358, 330 + y) * scale, Color.GhostWhite, 0, Vector2.Zero, 1, SpriteEffects.None, 0);
                    spriteBatch.DrawString(Game1.globalHelpers.gameFontScore, String.Format("{0:0.00}", (player.kills / Math.Max(1f, player.deaths))), new Vector2(1458, 330 + y) * scale, Color.GhostWhite, 0, Vector2.Zero, 1, SpriteEffects.None, 0);
                    blueKills += player.kills;
                    blueDeaths += player.deaths;
                    y += 36;
                }
            }

            foreach (Player aiPlayer in Game1.globalHelpers.aiPlayers)
            {
                if (aiPlayer != null && aiPlayer.team == Team.Hunters)
                {
                    spriteBatch.DrawString(Game1.globalHelpers.gameFontScoreBold, aiPlayer.playerName, new Vector2(1038, 330 + y) * scale, Color.GhostWhite, 0, Vector2.Zero, 1, SpriteEffects.None, 0);
                    spriteBatch.DrawString(Game1.globalHelpers.gameFontScore, aiPlayer.kills.ToString(), new Vector2(1258, 330 + y) * scale, Color.GhostWhite, 0, Vector2.Zero, 1, SpriteEffects.None, 0);
                    spriteBatch.DrawString(Game1.globalHelpers.gameFontScore, aiPlayer.deaths.ToString(), new Vector2(1358, 330 + y) * scale, Color.GhostWhite, 0, Vector2.Zero, 1, SpriteEffects.None, 0);
                    spriteBatch.DrawString(Game1.globalHelpers.gameFontScore, String.Format("{0:0.00}", (aiPlayer.kills / Math.Max(1f, aiPlayer.deaths))), new Vector2(1458, 330 + y) * scale, Color.GhostWhite, 0, Vector2.Zero, 1, SpriteEffects.None, 0);
                    blueKills += aiPlayer.kills;
                    blueDeaths += aiPlayer.deaths;
                    y += 36;
                }
            }

            // Totals sit at a fixed y of 700 rather than below the last row, and use the same
            // floor of 1 on deaths as the per-player ratios.
            spriteBatch.DrawString(Game1.globalHelpers.gameFontScore, kills.ToString(), new Vector2(650, 700) * scale, Color.GhostWhite, 0, Vector2.Zero, 1, SpriteEffects.None, 0);
            spriteBatch.DrawString(Game1.globalHelpers.gameFontScore, deaths.ToString(), new Vector2(750, 700) * scale, Color.GhostWhite, 0, Vector2.Zero, 1, SpriteEffects.None, 0);
            spriteBatch.DrawString(Game1.globalHelpers.gameFontScore, String.Format("{0:0.00}", (kills / Math.Max(1, deaths))), new Vector2(850, 700) * scale, Color.GhostWhite, 0, Vector2.Zero, 1, SpriteEffects.None, 0);

            spriteBatch.DrawString(Game1.globalHelpers.gameFontScore, blueKills.ToString(), new Vector2(1258, 700) * scale, Color.GhostWhite, 0, Vector2.Zero, 1, SpriteEffects.None, 0);
            spriteBatch.DrawString(Game1.globalHelpers.gameFontScore, blueDeaths.ToString(), new Vector2(1358, 700) * scale, Color.GhostWhite, 0, Vector2.Zero, 1, SpriteEffects.None, 0);
            spriteBatch.DrawString(Game1.globalHelpers.gameFontScore, String.Format("{0:0.00}", (blueKills / Math.Max(1, blueDeaths))), new Vector2(1458, 700) * scale, Color.GhostWhite, 0, Vector2.Zero, 1, SpriteEffects.None, 0);
            spriteBatch.End();
        }

        /// <summary>
        /// Any pressed key, or A, B, X, Y, Back or Start, dismisses the table. Outside a game this
        /// also restarts at the menu; in a game it only hides the table and clears InGame.
        /// </summary>
        public static void HandleInput(GamePadState controllerState, KeyboardState currentKeyState)
        {
            // While Back is down in the last recorded keyboard or pad state, nothing is done, so a
            // held Back is not taken as a new press.
            if (GlobalHelpers.gs_globalHelpers.lastKeyboardState.IsKeyDown(Keys.Back) ||
                GlobalHelpers.gs_globalHelpers.lastGamePadState.IsButtonDown(Buttons.Back))
                return;

            if (!InGame)
            {
                //check for anykey
                if (currentKeyState.GetPressedKeys().Length > 0
                    || controllerState.IsButtonDown(Buttons.A)
                    || controllerState.IsButtonDown(Buttons.Y)
                    || controllerState.IsButtonDown(Buttons.B)
                    || controllerState.IsButtonDown(Buttons.X)
                    || controllerState.IsButtonDown(Buttons.Back)
                    || controllerState.IsButtonDown(Buttons.Start))
                {
                    Active = false;
                    InGame = false;
                    Game1.globalHelpers.gameManager.RestartAtMenu();
                }
            }
            else
            {
                //check for anykey
                if (currentKeyState.GetPressedKeys().Length > 0
                    || controllerState.IsButtonDown(Buttons.A)
                    || controllerState.IsButtonDown(Buttons.Y)
                    || controllerState.IsButtonDown(Buttons.B)
                    || controllerState.IsButtonDown(Buttons.X)
                    || controllerState.IsButtonDown(Buttons.Back)
                    || controllerState.IsButtonDown(Buttons.Start))
                {
                    Active = false;
                    InGame = false;
                }
            }
        }
    }
}
