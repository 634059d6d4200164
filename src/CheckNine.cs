/*
 * Stores three integers together: an x offset, a y offset and an index offset.
 * SectorMap.Initialize fills nine of these to describe neighbouring sectors.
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
    public struct CheckNine
    {
        public int dx, dy, dIndex;

        public CheckNine(int x, int y, int index)
        {
            dx = x;
            dy = y;
            dIndex = index;
        }
    }
}
