/*
 * Draws a textured sky sphere and sets the world's light directions and colours. LoadContent loads
 * the model and texture, binds the texture into each mesh effect, caches the bone transforms and
 * writes the lighting values into GlobalHelpers.gs_globalHelpers, so it must run before either
 * draw method. Draw scales the sphere, turns it with the player's ship and centres it on the ship,
 * while DrawLobbySphere leaves it at the world origin for the camera passed in.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace Asteroids.SkySphere
{
    public class SkySphere
    {
        public static Model ms_skySphere;
        public static Matrix[] ms_skyTransforms;
        public static Texture2D ms_skyTxtColor;
        /// <summary>
        /// Both draw methods apply this scale, so a change here resizes the sphere in game and in
        /// the lobby.
        /// </summary>
        public static float Scale = 20000.0f;

        public static void LoadContent(ContentManager content)
        {
            ms_skySphere = content.Load<Model>(@"Models\SkySphere\skysphere");
            ms_skyTxtColor = content.Load<Texture2D>(@"Textures\SkySphere\SkySphereGasGiant");
            foreach (ModelMesh mesh in ms_skySphere.Meshes)
            {
                // The foreach casts each effect to BasicEffect, so a mesh using any other effect
                // type throws InvalidCastException.
                foreach (BasicEffect effect in mesh.Effects)
                {
                    effect.Texture = ms_skyTxtColor;
                    effect.TextureEnabled = true;
                }
            }
            // One absolute transform per bone, computed once here and looked up through each
            // mesh's ParentBone.Index.
            ms_skyTransforms = new Matrix[ms_skySphere.Bones.Count];
            ms_skySphere.CopyAbsoluteBoneTransformsTo(ms_skyTransforms);

            // Writes through gs_globalHelpers, which must already exist when content loads.
            GlobalHelpers.gs_globalHelpers.m_worldAmbientColor            = new Vector4(.45f, .45f, .45f, 1);
            
            GlobalHelpers.gs_globalHelpers.m_cometGlow                    = new Vector4(0, .75f, .95f, 1);
            GlobalHelpers.gs_globalHelpers.m_worldLightSun                = new Vector3(1.0f, -.50f, -.50f);
            // The direction is normalized in place; (1, -0.5, -0.5) has a length of about 1.225
            // and becomes about (0.816, -0.408, -0.408).
            GlobalHelpers.gs_globalHelpers.m_worldLightSun.Normalize();
            GlobalHelpers.gs_globalHelpers.m_worldLightSunColor           = new Vector4(1.5f, 1.2f, 0.75f, .1f);
            GlobalHelpers.gs_globalHelpers.m_worldLightCluster            = new Vector3(-.50f, -.50f, 1f);
            GlobalHelpers.gs_globalHelpers.m_worldLightCluster.Normalize();
            GlobalHelpers.gs_globalHelpers.m_worldLightClusterColor       = new Vector4(0f, .06f, .4f, .7f);
            GlobalHelpers.gs_globalHelpers.m_worldRedLightCluster         = new Vector3(-.50f, 1f, -.50f);
            GlobalHelpers.gs_globalHelpers.m_worldRedLightCluster.Normalize();
            GlobalHelpers.gs_globalHelpers.m_worldRedLightClusterColor    = new Vector4(0f, 0f, 0f, .7f);
        }

        public static void Draw(Player player)
        {
            // Set on every call, since the device keeps whatever blend state the previous draw
            // left.
            Game1.globalHelpers.graphics.GraphicsDevice.BlendState = BlendState.Opaque;
            foreach (ModelMesh mesh in ms_skySphere.Meshes)
            {
                foreach (BasicEffect effect in mesh.Effects)
                {
                    // The matrix scales, applies the bone transform, rotates by the ship's yaw,
                    // pitch and roll, then moves the sphere to the ship, so the sky stays centred
                    // on the player.
                    effect.World = Matrix.CreateScale(Scale) * ms_skyTransforms[mesh.ParentBone.Index]
                                      * Matrix.CreateFromYawPitchRoll(player.ship.yaw, player.ship.pitch, player.ship.roll)
                                      * Matrix.CreateTranslation(player.ship.Position);
                    effect.View = player.playerCamera.viewMatrix;
                    effect.Projection = player.playerCamera.projectionMatrix;
                }
                mesh.Draw();
            }
        }

        public static void DrawLobbySphere(Camera camera)
        {
            Game1.globalHelpers.graphics.GraphicsDevice.BlendState = BlendState.Opaque;
            foreach(ModelMesh mesh in ms_skySphere.Meshes)
            {
                foreach(BasicEffect effect in mesh.Effects)
                {
                    effect.World = Matrix.CreateScale(Scale) * ms_skyTransforms[mesh.ParentBone.Index]
                                           * Matrix.Identity;
                    effect.View = camera.viewMatrix;
                    effect.Projection = camera.projectionMatrix;
                }
                mesh.Draw();
            }
        }
    }
}
