/*
 * Draws an on-screen health display in normalized screen space. LoadContent loads an effect and
 * textures, caches effect parameters, builds two textured quads sized from their textures and
 * builds one orthographic view-projection. Draw reuses that shared static state every frame. For
 * the player's ship, and for its target when there is one, it renders a glow bar whose fill comes
 * from hitpoints, then a console frame over it, then the target's name through a SpriteBatch. The
 * player's pieces sit at the left and the target's are mirrored at the right. LoadContent must run
 * before Draw, since every field starts null.
 */
#region Using Statements
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
#endregion

namespace Asteroids
{
    public class HealthBar
    {

        private static Effect m_hbEffect = null;
        private static Effect m_hbConsoleEffect = null;
        private static Texture2D m_glowBarTexture = null;
        private static Texture2D m_consoleTexture_dj_f = null;
        private static Texture2D m_consoleTexture_dj_e = null;
        private static Texture2D m_consoleTexture_hun_f = null;
        private static Texture2D m_consoleTexture_hun_e = null;


        /// <summary>
        /// Looked up once in LoadContent so Draw can set values without a name lookup each frame;
        /// xTextureColor is not cached and is looked up by name on each use.
        /// </summary>
        private static EffectParameter m_xWorldViewProjection_Parameter = null;
        private static EffectParameter m_xEdgeColor_Parameter = null;
        private static EffectParameter m_xCenterColor_Parameter = null;
        private static EffectParameter m_xHealth_Parameter = null;
        // vertex data
        private static VertexPositionTexture[] m_quadVerts;
        private static VertexPositionTexture[] m_quadVertsConsole;
        /// <summary>
        /// Sizes are in the world units of wvproj, where the screen is 1 unit tall and aspectRatio
        /// units wide.
        /// </summary>
        private static float m_gbarWidth;
        private static float m_gbarHeight;
        private static float m_consoleWidth;
        private static float m_consoleHeight;
        /// <summary>
        /// Combined view and orthographic projection, built once in LoadContent from the aspect
        /// ratio at that moment; Draw prefixes a translation to it to place each quad.
        /// </summary>
        private static Matrix wvproj;

        public static void LoadContent(ContentManager content)
        {
            m_hbEffect = content.Load<Effect>("healthBar");
            m_glowBarTexture = content.Load<Texture2D>("Textures/HealthBar/Bar_Horz_Alpha");
            m_consoleTexture_dj_f = content.Load<Texture2D>("Textures/HealthBar/Health_Console_Deviljack_Friendly");
            m_consoleTexture_dj_e = content.Load<Texture2D>("Textures/HealthBar/Health_Console_Deviljack_Enemy");
            m_consoleTexture_hun_f = content.Load<Texture2D>("Textures/HealthBar/Health_Console_Hunter_Friendly");
            m_consoleTexture_hun_e = content.Load<Texture2D>("Textures/HealthBar/Health_Console_Hunter_Enemy");

            EffectParameterCollection parameters = m_hbEffect.Parameters;
            m_xWorldViewProjection_Parameter = parameters["xWorldViewProjection"];
            m_xEdgeColor_Parameter = parameters["xEdgeColor"];
            m_xCenterColor_Parameter = parameters["xCenterColor"];
            m_xHealth_Parameter = parameters["xHealth"];
            float size = 0.75f;
            // Texture pixels become screen units with 720 pixels per screen height, then shrink by
            // size; a 360-pixel-wide texture gives 0.75 * 360 / 720 = 0.375 units.
            m_gbarWidth = size * m_glowBarTexture.Width / 720;
            m_gbarHeight = size * m_glowBarTexture.Height / 720;

            // Console sizes come from the dj_f texture alone, so every console texture is drawn at
            // that texture's size.
            m_consoleWidth = size * m_consoleTexture_dj_f.Width / 720;
            m_consoleHeight = size * m_consoleTexture_dj_f.Height / 720;


            m_quadVertsConsole = new VertexPositionTexture[6];
            float width = m_consoleWidth;
            float height = m_consoleHeight;
            // Two triangles cover a width by height rectangle with its lower-left corner at the
            // origin; v is flipped (1 at y = 0) so the top row of the texture lands at the top of
            // the quad.
            m_quadVertsConsole[0] = new VertexPositionTexture(new Vector3(0.0f, 0.0f, 0.0f), new Vector2(0.0f, 1.0f));
            m_quadVertsConsole[1] = new VertexPositionTexture(new Vector3(0.0f, height, 0.0f), new Vector2(0.0f, 0.0f));
            m_quadVertsConsole[2] = new VertexPositionTexture(new Vector3(width, height, 0.0f), new Vector2(1.0f, 0.0f));

            m_quadVertsConsole[3] = new VertexPositionTexture(new Vector3(0.0f, 0.0f, 0.0f), new Vector2(0.0f, 1.0f));
            m_quadVertsConsole[4] = new VertexPositionTexture(new Vector3(width, height, 0.0f), new Vector2(1.0f, 0.0f));
            m_quadVertsConsole[5] = new VertexPositionTexture(new Vector3(width, 0.0f, 0.0f), new Vector2(1.0f, 1.0f));

            width = m_gbarWidth;
            height = m_gbarHeight;
            m_quadVerts = new VertexPositionTexture[6];
            // Same layout as the console quad, sized to the glow bar texture.
            m_quadVerts[0] = new VertexPositionTexture(new Vector3(0.0f, 0.0f, 0.0f), new Vector2(0.0f, 1.0f));
            m_quadVerts[1] = new VertexPositionTexture(new Vector3(0.0f, height, 0.0f), new Vector2(0.0f, 0.0f));
            m_quadVerts[2] = new VertexPositionTexture(new Vector3(width, height, 0.0f), new Vector2(1.0f, 0.0f));

            m_quadVerts[3] = new VertexPositionTexture(new Vector3(0.0f, 0.0f, 0.0f), new Vector2(0.0f, 1.0f));
            m_quadVerts[4] = new VertexPositionTexture(new Vector3(width, height, 0.0f), new Vector2(1.0f, 0.0f));
            m_quadVerts[5] = new VertexPositionTexture(new Vector3(width, 0.0f, 0.0f), new Vector2(1.0f, 1.0f));

            // The camera sits over the centre of the region x in [0, aspectRatio], y in [0, 1],
            // and the off-centre projection spans half that width on each side, so world
            // coordinates map straight onto that region with y up and (0,0) at the bottom-left.
            Vector3 camPos = new Vector3(GlobalHelpers.gs_globalHelpers.aspectRatio / 2.0f, 0.5f, 100.0f);
            Vector3 camLook = new Vector3(GlobalHelpers.gs_globalHelpers.aspectRatio / 2.0f, 0.5f, 0f);
            Vector3 camUp = Vector3.Up;

            Matrix worldView = Matrix.CreateLookAt(camPos, camLook, camUp);

            Matrix proj = Matrix.CreateOrthographicOffCenter(-GlobalHelpers.gs_globalHelpers.aspectRatio / 2.0f, GlobalHelpers.gs_globalHelpers.aspectRatio / 2.0f, -0.5f, 0.5f, 0.0f, 100.0f);
            wvproj = worldView * proj;

        }

        public static void Draw(Ship ship, SpriteBatch spriteBatch)
        {

            // With depth testing off, each quad draws over whatever came before, so the console
            // frames drawn later cover the bars; only the depth state is set back, at the end.
            Game1.globalHelpers.graphics.GraphicsDevice.DepthStencilState = DepthStencilState.None;
            Game1.globalHelpers.graphics.GraphicsDevice.BlendState = BlendState.NonPremultiplied;

            m_hbEffect.CurrentTechnique = m_hbEffect.Techniques["HealthBar"];
            // The translation moves the quad's lower-left corner; y = 1 - m_consoleHeight puts it
            // where a console-high block would just reach the top edge.
            Matrix projAndViewMatrix = Matrix.CreateTranslation(0.09f, 1.0f - m_consoleHeight, 0.0f) * wvproj;
            m_xWorldViewProjection_Parameter.SetValue(projAndViewMatrix);
            m_xEdgeColor_Parameter.SetValue(new Vector4(0.1f, 1.0f, 1.0f, 1.0f));
            m_xCenterColor_Parameter.SetValue(new Vector4(0.0f, 0.0f, 1.0f, 1.0f));
            // Gives 0 at 30 hitpoints, 0.5 at 15 and 1 at 0; hitpoints above 30 give a negative
            // value.
            m_xHealth_Parameter.SetValue(1.0f - ship.hitpoints / 30f);
            // Set once here; the target's bar below reuses it because nothing changes it before
            // that draw.
            m_hbEffect.Parameters["xTextureColor"].SetValue(m_glowBarTexture);

            foreach (EffectPass pass in m_hbEffect.CurrentTechnique.Passes)
            {
                pass.Apply();
                Game1.globalHelpers.graphics.GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleList, m_quadVerts, 0, 2);
            }

            if (ship.TargetShip != null)
            {
                // Mirrors the player's bar: aspectRatio minus the console width minus 0.06 is the
                // x at which a console-wide block ends 0.06 from the right edge.
                projAndViewMatrix = Matrix.CreateTranslation(GlobalHelpers.gs_globalHelpers.aspectRatio - 0.06f - m_consoleWidth, 1.0f - m_consoleHeight, 0.0f) * wvproj;
                m_xWorldViewProjection_Parameter.SetValue(projAndViewMatrix);
                m_xEdgeColor_Parameter.SetValue(new Vector4(1.0f, 1.0f, 0.1f, 1.0f));
                m_xCenterColor_Parameter.SetValue(new Vector4(1.0f, 0.3f, 0.0f, 1.0f));
                m_xHealth_Parameter.SetValue(1.0f - ship.TargetShip.hitpoints / 30f);


                foreach (EffectPass pass in m_hbEffect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    Game1.globalHelpers.graphics.GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleList, m_quadVerts, 0, 2);
                }
            }


            m_hbEffect.CurrentTechnique = m_hbEffect.Techniques["HealthBarConsole"];

            projAndViewMatrix = Matrix.CreateTranslation(0.075f, 1.0f - m_consoleHeight - 0.05f, 0.0f) * wvproj;
            m_xWorldViewProjection_Parameter.SetValue(projAndViewMatrix);
            // Team 0 selects the dj textures and any other team the hun textures; the player gets
            // the _f variant and the target the _e variant.
            if (ship.player.team == 0)
            {
                m_hbEffect.Parameters["xTextureColor"].SetValue(m_consoleTexture_dj_f);
            }
            else
            {
                m_hbEffect.Parameters["xTextureColor"].SetValue(m_consoleTexture_hun_f);
            }



            foreach (EffectPass pass in m_hbEffect.CurrentTechnique.Passes)
            {
                pass.Apply();
                Game1.globalHelpers.graphics.GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleList, m_quadVertsConsole, 0, 2);
            }


            if (ship.TargetShip != null)
            {
                if (ship.TargetShip.player.team == 0)
                {
                    m_hbEffect.Parameters["xTextureColor"].SetValue(m_consoleTexture_dj_e);
                }
                else
                {
                    m_hbEffect.Parameters["xTextureColor"].SetValue(m_consoleTexture_hun_e);
                }
                // Same mirroring as the target's bar, with the console's 0.075 margin and the
                // extra 0.05 drop used for the player's console.
                projAndViewMatrix = Matrix.CreateTranslation(GlobalHelpers.gs_globalHelpers.aspectRatio - 0.075f - m_consoleWidth, 1.0f - m_consoleHeight - 0.05f, 0.0f) * wvproj;
                m_xWorldViewProjection_Parameter.SetValue(projAndViewMatrix);

                foreach (EffectPass pass in m_hbEffect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    Game1.globalHelpers.graphics.GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleList, m_quadVertsConsole, 0, 2);
                }
            }

            if (ship.TargetShip != null)
            {
                if (ship.TargetShip.player.playerName != null)
                {
                    spriteBatch.Begin();

                    // PadLeft before Substring keeps the first 11 characters without throwing on
                    // short names: "Bob" pads to eight spaces plus "Bob" and trims back to "Bob",
                    // while a 15-character name is cut to its first 11.
                    string name = ship.TargetShip.player.playerName.PadLeft(11);
                    name = name.Substring(0, 11).Trim();
                    Vector2 stringSizeInPixels = Game1.globalHelpers.gameFont.MeasureString(name);
                    // The scale makes the drawn text 70 pixels wide whatever its length; a
                    // 140-pixel measurement gives 0.5.
                    float pixelRatio = 70.0f / stringSizeInPixels.X;

                    // Position is in fixed pixels, unlike the quads, which follow aspectRatio.
                    spriteBatch.DrawString(Game1.globalHelpers.gameFont, name,
                        new Vector2(1125f, 60f), Color.White, 0f, Vector2.Zero, pixelRatio, SpriteEffects.None, 0);

                    spriteBatch.End();
                }
            }
            Game1.globalHelpers.graphics.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
        }
    }
}
