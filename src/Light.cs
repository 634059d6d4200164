/*
 * Pairs a light direction with an RGBA colour whose byte channels are scaled from 0–255 into the
 * 0–1 range.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Net;

namespace Asteroids
{
    public struct Light
    {
        public Vector3 Direction;
        public Vector4 Color;

        public Light(Vector3 direction, int r, int g, int b)
        {
            Direction = direction;
            // Each channel is divided by 255f, so 255 gives 1.0 and 128 about 0.502; alpha is
            // fixed at 0.7 here.
            Color = new Vector4(r / 255f, g / 255f, b / 255f, 0.7f);
        }

        public Light(Vector3 direction, Color color)
        {
            Direction = direction;
            // Uses the same scaling from a Color, but the Color's own alpha is not used and 0.4 is
            // set instead.
            Color = new Vector4(color.R / 255f, color.G / 255f, color.B / 255f, 0.4f);
        }
    }
}
