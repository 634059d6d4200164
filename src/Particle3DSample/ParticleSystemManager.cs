/*
 * Keeps two shared particle systems and feeds them short-lived sprites for bullets, missile smoke,
 * ship engine trails and explosions. Initialize must run first: it creates both systems, adds them
 * to the game's components, initializes the RandomSprite tables and prebuilds a reusable 17-quad
 * bullet block. SetCamera passes the view and projection matrices on to both systems. Each emit
 * method scales how many particles it adds by distance from the current player's camera, and it
 * carries fractional emission counts across frames in the emitting object. Bullets keep the index
 * range that AddParticles returns, so FlushBulletParticles can later remove exactly those
 * particles.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Asteroids;
using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace Particle3DSample
{
    public class ParticleSystemManager
    {
        /// <summary>
        /// Index 0 gets smoke puffs, bullet blocks and smoke copies. Index 1 gets flashes, muzzle
        /// bars, engine burn and explosion flashes. Many emitters write the same sprite to both
        /// systems.
        /// </summary>
        static ParticleSystem[] m_particleSystems;
        /// <summary>
        /// The muzzle bar keeps its color while its alpha drops from 0.75 at start to 0.10 at end.
        /// </summary>
        public static Color m_bulletMuzzleBarStart = new Color(1.0f, 0.85f, 0.65f, 0.75f);
        public static Color m_bulletMuzzleBarEnd = new Color(1.0f, 0.85f, 0.65f, 0.10f);

        /// <summary>
        /// Template of 17 quads with 4 vertices each. AddBulletParticles overwrites Position and
        /// Velocity in the first blockCount quads for each bullet, so the contents only last until
        /// the next bullet is processed.
        /// </summary>
        public static ParticleVertex[] m_bulletBlock;

        /// <summary>
        /// Engine burn start and end colors. The bluish pair is for ship type 0, and the "_1"
        /// orange pair is for every other type; each pair fades its alpha to 0.
        /// </summary>
        static Color burnColor0 = new Color( 0.5f, 0.7f, 1.0f, 3.0f);
        static Color burnColor1 = new Color( 0.5f, 0.7f, 1.0f, 0.0f);
        static Color burnColor0_1 = new Color(1.0f, 0.4f, 0.1f, 3.0f);
        static Color burnColor1_1 = new Color(1.0f, 0.4f, 0.1f, 0.0f);

        /// <summary>
        /// Engine nozzle offset in ship-local space, rotated by the ship's rotation before use.
        /// Type 0 sits one unit further along Z (11) than the other types (10).
        /// </summary>
        static Vector3 engineDPos = new Vector3(0, -0.65f, 11);
        static Vector3 engineDPos_1 = new Vector3(0, -0.65f, 10);
        public ParticleSystemManager()
        {
        }

        /// <summary>
        /// Must be called before any other member, because every other member dereferences
        /// m_particleSystems or m_bulletBlock.
        /// </summary>
        public static void Initialize(Game game, ContentManager content)
        {
            m_particleSystems = new ParticleSystem[2];
            m_particleSystems[0] = new ParticleSystem(game, content, 2.0f, 5000);
            m_particleSystems[1] = new ParticleSystem(game, content, 0.5f, 3000);
            game.Components.Add(m_particleSystems[0]);
            game.Components.Add(m_particleSystems[1]);
            RandomSprite.Init();

            // 17 quads times 4 corners gives 68 vertices, which matches the largest blockCount
            // (17) used in AddBulletParticles.
            m_bulletBlock = new ParticleVertex[17 * 4];
            // Starting gray level. It is stored in the G and B channels of each quad's Random
            // field and shrinks by 2% per quad: quad 0 gets (byte)(0.25*255) = 63, and quad 1 gets
            // (byte)(0.245*255) = 62.
            float gray = 0.25f;
            // Emit a block of bullet muzzle flash
            Vector4 corner = new Vector4(0, 0, 0, 0);
            // The four corners (0,0), (2,0), (2,2) and (0,2) mark the quad's vertices. Each
            // corner's Z component is overwritten per quad with the quad size.
            Vector4 corner2 = new Vector4(2, 0, 0, 0);
            Vector4 corner3 = new Vector4(2, 2, 0, 0);
            Vector4 corner4 = new Vector4(0, 2, 0, 0);
            for (int i = 0; i < 17; i++)
            {
                int size = 5;
                // Quads 0 to 8 get size 5, so Z = 10. Quads 9 to 16 get size 4, so Z = 8. The
                // block therefore narrows toward its tail.
                if (i > 8) size = 4;
                Color rndColor = new Color((byte)255, (byte)(gray * 255), (byte)(gray * 255), (byte)0);
                gray *= 0.98f;
                // Alpha is 1.0 - 0.05 * i, so the block fades from 1.0 at the first quad to 0.2 at
                // the last.
                Color finalColor = Color.FromNonPremultiplied(new Vector4(1.0f, 0.85f, 0.65f, 1.0f - 0.05f * i));
                corner.Z = size * 2;
                // All four vertices of a quad share position, motion, colors and Time 0. Only the
                // Corner differs, so the four expand from one point into a square.
                m_bulletBlock[i * 4].Corner = new Byte4(corner);
                m_bulletBlock[i * 4].Position = Vector3.Zero;
                m_bulletBlock[i * 4].Velocity = Vector3.Zero;
                m_bulletBlock[i * 4].Acceleration = Vector3.Zero;
                m_bulletBlock[i * 4].Random = rndColor;
                m_bulletBlock[i * 4].StartColor = finalColor;
                m_bulletBlock[i * 4].EndColor = finalColor;
                m_bulletBlock[i * 4].Time = 0;

                corner2.Z = size * 2;
                m_bulletBlock[i * 4 + 1].Corner = new Byte4(corner2);
                m_bulletBlock[i * 4 + 1].Position = Vector3.Zero;
                m_bulletBlock[i * 4 + 1].Velocity = Vector3.Zero;
                m_bulletBlock[i * 4 + 1].Acceleration = Vector3.Zero;
                m_bulletBlock[i * 4 + 1].Random = rndColor;
                m_bulletBlock[i * 4 + 1].StartColor = finalColor;
                m_bulletBlock[i * 4 + 1].EndColor = finalColor;
                m_bulletBlock[i * 4 + 1].Time = 0;

                corner3.Z = size * 2;
                m_bulletBlock[i * 4 + 2].Corner = new Byte4(corner3);
                m_bulletBlock[i * 4 + 2].Position = Vector3.Zero;
                m_bulletBlock[i * 4 + 2].Velocity = Vector3.Zero;
                m_bulletBlock[i * 4 + 2].Acceleration = Vector3.Zero;
                m_bulletBlock[i * 4 + 2].Random = rndColor;
                m_bulletBlock[i * 4 + 2].StartColor = finalColor;
                m_bulletBlock[i * 4 + 2].EndColor = finalColor;
                m_bulletBlock[i * 4 + 2].Time = 0;

                corner4.Z = size * 2;
                m_bulletBlock[i * 4 + 3].Corner = new Byte4(corner4);
                m_bulletBlock[i * 4 + 3].Position = Vector3.Zero;
                m_bulletBlock[i * 4 + 3].Velocity = Vector3.Zero;
                m_bulletBlock[i * 4 + 3].Acceleration = Vector3.Zero;
                m_bulletBlock[i * 4 + 3].Random = rndColor;
                m_bulletBlock[i * 4 + 3].StartColor = finalColor;
                m_bulletBlock[i * 4 + 3].EndColor = finalColor;
                m_bulletBlock[i * 4 + 3].Time = 0;
            }
        }


        /// <summary>
        /// Both systems receive identical matrices, so they render from the same viewpoint.
        /// </summary>
        public static void SetCamera(Matrix viewMatrix, Matrix projMatrix)
        {
            for (int i = 0; i < m_particleSystems.Length; i++)
            {
                m_particleSystems[i].SetCamera(viewMatrix, projMatrix);
            }
        }

        /// <summary>
        /// Processes bullet indices addStart through addEnd inclusive. For each bullet it writes
        /// psStartIndex and psEndIndex, which FlushBulletParticles uses later.
        /// </summary>
        public static void AddBulletParticles(Player player, int addStart, int addEnd)
        {
            for (int j = addStart; j <= addEnd; j++)
            {
                Bullet bullet = Bullet.bulletList[j];

                // Squared distance is compared with squared thresholds, so no square root is
                // needed.
                float distanceSqr = Vector3.DistanceSquared(player.playerCamera.position, bullet.position);
                int puffCount = 0;
                int flashCount = 0;
                int muzzleCount = 1;
                int blockCount = 3;
                // Three detail tiers. Under 500 units: 10 puffs, 2 flashes, 5 muzzle bars and 17
                // block quads. Under 1000 units: 6 puffs, 0 flashes, 3 bars and 8 quads. Farther
                // away: 0 puffs, 0 flashes, 1 bar and 3 quads. blockCount must never exceed the 17
                // quads in m_bulletBlock.
                if (distanceSqr < (500f * 500f))
                {
                    puffCount = 10;
                    flashCount = 2;
                    muzzleCount = 5;
                    blockCount = 17;
                }
                else if (distanceSqr < (1000f * 1000f))
                {
                    muzzleCount = 3;
                    puffCount = 6;
                    blockCount = 8;
                }
                Vector3 vel = Vector3.Normalize(bullet.velocity);
                // Both vectors point along the bullet's direction. With lastShipSpeed 100,
                // muzzleVel has length 120 and lastMuzzleVel has length 100.
                Vector3 muzzleVel = vel * (bullet.lastShipSpeed + 20f);
                Vector3 lastMuzzleVel = vel * bullet.lastShipSpeed;
                // Emit regular smoke and fire
                while (puffCount-- != 0)
                {
                    // Picks one of the 100 precomputed sprite variants; Next(100) returns 0 to 99.
                    int index = ParticleSystem.gs_random.Next(100);
                    // An acceleration of -0.95 times the launch velocity makes the puff stop
                    // following the muzzle almost at once.
                    m_particleSystems[0].AddParticle(
                        bullet.position + RandomSprite.gs_puffs[index].dPosStart,
                        muzzleVel + RandomSprite.gs_puffs[index].dVel,
                        muzzleVel * -0.95f,
                        RandomSprite.gs_puffs[index].start,
                        RandomSprite.gs_puffs[index].end, 0.5f,
                        RandomSprite.gs_puffs[index].sizeStart,
                        RandomSprite.gs_puffs[index].sizeEnd,
                        RandomSprite.gs_puffs[index].rotation,
                        RandomSprite.gs_puffs[index].spriteNumber);
                }


                // Flashes go to system 1 with the same motion as the puffs but a 0.45 time value
                // instead of 0.5.
                while (flashCount-- != 0)
                {
                    int index = ParticleSystem.gs_random.Next(100);
                    m_particleSystems[1].AddParticle(
                        bullet.position + RandomSprite.gs_flashes[index].dPosStart,
                        muzzleVel + RandomSprite.gs_flashes[index].dVel,
                        muzzleVel * -0.95f,
                        RandomSprite.gs_flashes[index].start,
                        RandomSprite.gs_flashes[index].end, 0.45f,
                        RandomSprite.gs_flashes[index].sizeStart,
                        RandomSprite.gs_flashes[index].sizeEnd,
                        RandomSprite.gs_flashes[index].rotation,
                        RandomSprite.gs_flashes[index].spriteNumber);
                }

                // Emit muzzle flash bar
                float fraction = 0;
                // Bar velocities step from lastMuzzleVel toward muzzleVel at fractions 0, 0.2, 0.4
                // and so on. With 5 bars the last fraction is 0.8, so no bar reaches the full
                // muzzle speed.
                for (int i = 0; i < muzzleCount; i++)
                {
                    m_particleSystems[1].AddParticle(
                        bullet.position,
                        Vector3.Lerp(lastMuzzleVel, muzzleVel, fraction),
                        Vector3.Zero,
                        m_bulletMuzzleBarStart,
                        m_bulletMuzzleBarEnd, 1.0f, 0.1f * 2, 0.025f * 2, 0, 4);
                    fraction += 0.2f;
                }

                // Emit arbitrary-orientation particle block
                float blockFraction = 0;
                int ndx = 0;
                for (int i = 0; i < blockCount; i++)
                {
                    // Each quad sits 0.5 units further behind the bullet along its direction. With
                    // 17 quads the last one is 8 units back.
                    Vector3 b4Pos = bullet.position - vel * blockFraction;
                    blockFraction += 0.5f;
                    // Set per particle initial parameters
                    m_bulletBlock[ndx].Position = b4Pos;
                    m_bulletBlock[ndx].Velocity = bullet.velocity;
                    m_bulletBlock[ndx + 1].Position = b4Pos;
                    m_bulletBlock[ndx + 1].Velocity = bullet.velocity;
                    m_bulletBlock[ndx + 2].Position = b4Pos;
                    m_bulletBlock[ndx + 2].Velocity = bullet.velocity;
                    m_bulletBlock[ndx + 3].Position = b4Pos;
                    m_bulletBlock[ndx + 3].Velocity = bullet.velocity;
                    ndx += 4;
                }
                // Copy range pointers into the bullet
                m_particleSystems[0].AddParticles(m_bulletBlock, blockCount,
                    out bullet.psStartIndex, out bullet.psEndIndex);
            }
        }

        /// <summary>
        /// Removes the range recorded by AddBulletParticles from system 0, where the bullet blocks
        /// were added.
        /// </summary>
        public static void FlushBulletParticles(int psStartIndex, int psEndIndex)
        {
            m_particleSystems[0].FlushParticles(psStartIndex, psEndIndex);
        }

        /// <summary>
        /// Adds nothing when there is no current player, because the emission rate depends on that
        /// player's camera distance.
        /// </summary>
        public static void EmitMissileSmokeTrail(Missile missile, float dt)
        {
            if (Game1.globalHelpers.currentPlayer == null)
                return;
            float length = Vector3.Distance(GlobalHelpers.gs_globalHelpers.currentPlayer.playerCamera.position, missile.position);
            // Rate in particles per second, capped at 120. At 200 units it is 120; at 1000 units
            // it is 24. A zero distance gives float infinity, which the Min also caps to 120.
            float emissionRate = Math.Min(120.0f, 24000.0f / length);

            // Treats frames shorter than 1/60 s as 1/60 s, so short frames still advance the
            // accumulator.
            dt = Math.Max(1.0f / 60.0f, dt);
            // The whole part of the accumulator is the number of puffs emitted this call, and the
            // remainder carries to the next frame. At 24 per second and dt 1/60, each frame adds
            // 0.4, so a puff comes out about every third frame.
            missile.smokeFraction += dt * emissionRate;
            // Spaces this frame's puffs evenly between lastPosition and position. With an
            // accumulator of 3.0, the lerp fractions are 1/6, 1/2 and 5/6, which avoids clumping
            // at one point.
            float fractionSpacing = 1.0f / missile.smokeFraction;
            float lerpFraction = fractionSpacing * 0.5f;
            int index = ParticleSystem.gs_random.Next(100);
            // Unit vector pointing back along the missile's motion, scaled to length 2. It is used
            // as offset, velocity and a decelerating acceleration for the smoke.
            Vector3 tailDPos = Vector3.Normalize(missile.lastPosition - missile.position) * 2;
            while (missile.smokeFraction >= 1.0f)
            {
                missile.smokeFraction -= 1.0f;
                Vector3 eliminatingStutter = Vector3.Lerp(missile.lastPosition, missile.position, lerpFraction);
                // Smoke colors come from the explosion smoke table, while position, size and
                // sprite come from the puff table. Sizes are scaled up (x2 at start, x3 at end).
                m_particleSystems[0].AddParticle(
                    eliminatingStutter + RandomSprite.gs_puffs[index].dPosStart + tailDPos * 1.5f,
                    tailDPos + RandomSprite.gs_puffs[index].dVel,
                    tailDPos * -0.5f,
                    RandomSprite.gs_explosionSmoke[index].start,
                    RandomSprite.gs_explosionSmoke[index].end, 1.0f,
                    RandomSprite.gs_puffs[index].sizeStart * 2,
                    RandomSprite.gs_puffs[index].sizeEnd * 3,
                    RandomSprite.gs_puffs[index].rotation,
                    RandomSprite.gs_puffs[index].spriteNumber);

                m_particleSystems[1].AddParticle(
                    eliminatingStutter + RandomSprite.gs_flashes[index].dPosStart + tailDPos * 1.5f,
                    tailDPos + RandomSprite.gs_flashes[index].dVel,
                    tailDPos * 0.25f,
                    RandomSprite.gs_flashes[index].start,
                    RandomSprite.gs_flashes[index].end, 1.0f,
                    RandomSprite.gs_flashes[index].sizeStart * 2.5f,
                    RandomSprite.gs_flashes[index].sizeEnd * 0.5f,
                    RandomSprite.gs_flashes[index].rotation,
                    RandomSprite.gs_flashes[index].spriteNumber);
                lerpFraction += fractionSpacing;
                // Consecutive particles in one call use consecutive table entries, wrapping from
                // 99 to 0.
                index = (index + 1) % 100;
            }
        }

         /// <summary>
         /// Same accumulator scheme as the missile trail, but the accumulator lives in
         /// ship.engineFraction. The caller supplies the previous position.
         /// </summary>
         public static void EmitEngineTrail(Ship ship, Vector3 lastPosition, float dt)
        {
            float length = Vector3.Distance(GlobalHelpers.gs_globalHelpers.currentPlayer.playerCamera.position, ship.Position);
            float emissionRate = Math.Min(120.0f, 24000.0f / length);
            Vector3 pos;
            if (ship.m_typeIndex == 0)
                pos = Vector3.Transform(engineDPos, ship.Rotation);
            else
                pos = Vector3.Transform(engineDPos_1, ship.Rotation);
            dt = Math.Max(1.0f / 60.0f, dt);
            ship.engineFraction += dt * emissionRate;
            float fractionSpacing = 1.0f / ship.engineFraction;
            float lerpFraction = fractionSpacing * 0.5f;
            // Fractional part of the accumulator after this frame's increment, for example 0.3 for
            // 2.3. It sets the length of the trailing velocity, so the burn drift varies frame to
            // frame between 0 and 1.
            float colorfraction = ship.engineFraction - (float)Math.Floor(ship.engineFraction);
            Vector3 tailDPos = Vector3.Normalize(lastPosition - ship.Position) * colorfraction;
            while (ship.engineFraction >= 1.0f)
            {
                ship.engineFraction -= 1.0f;
                // Interpolated position plus the rotated nozzle offset, so every particle starts
                // at the engine rather than at the ship's origin.
                Vector3 eliminatingStutter = Vector3.Lerp(lastPosition, ship.Position, lerpFraction) + pos;
                // Type 0 uses the bluish burn colors and all other types use the orange ones. The
                // motion and size values are the same for both.
                if (ship.m_typeIndex == 0)
                m_particleSystems[1].AddParticle(
                    eliminatingStutter,
                    tailDPos,
                    Vector3.Zero,
                    burnColor0,
                    burnColor1,
                    0.25f, 0.75f, 0.375f, 0, 4);
                else
                    m_particleSystems[1].AddParticle(
                        eliminatingStutter,
                        tailDPos,
                        Vector3.Zero,
                    burnColor0_1,
                    burnColor1_1,
                        0.25f, 0.75f, 0.375f, 0, 4);
                lerpFraction += fractionSpacing;
            }
        }

        /// <summary>
        /// Explosions emit at most 50 times per second, at 10000 divided by distance: 50 per second
        /// at 200 units or less, 10 at 1000 units. Each emission covers the main body and every
        /// living child.
        /// </summary>
        public static void EmitExplosionFlashes(Explosion explosion, float dt)
        {
            float length = Vector3.Distance(GlobalHelpers.gs_globalHelpers.currentPlayer.playerCamera.position, explosion.Position);
            float emissionRate = Math.Min(50.0f, 10000.0f / length);

            dt = Math.Max(1.0f / 60.0f, dt);
            explosion.EmitFlashFraction += dt * emissionRate;
            float fractionSpacing = 1.0f / explosion.EmitFlashFraction;
            float lerpFraction = fractionSpacing * 0.5f;
            int index = ParticleSystem.gs_random.Next(100);
            while (explosion.EmitFlashFraction >= 1.0f)
            {
                Vector3 eliminatingStutter = Vector3.Lerp(explosion.LastPosition, explosion.Position, lerpFraction);

                // Bright flashes appear only while Life is above 1. Smoke is always added, once to
                // each system.
                if (explosion.Life > 1.0f)
                    m_particleSystems[1].AddParticle(
                        eliminatingStutter + RandomSprite.gs_explosionFlashes[index].dPosStart,
                        explosion.Velocity + RandomSprite.gs_explosionFlashes[index].dVel,
                        Vector3.Zero,
 
                        RandomSprite.gs_explosionFlashes[index].start,
                        RandomSprite.gs_explosionFlashes[index].end, 1.0f,
                        RandomSprite.gs_explosionFlashes[index].sizeStart,
                        RandomSprite.gs_explosionFlashes[index].sizeEnd,
                        RandomSprite.gs_explosionFlashes[index].rotation,
                        RandomSprite.gs_explosionFlashes[index].spriteNumber);

                m_particleSystems[1].AddParticle(
                    eliminatingStutter + RandomSprite.gs_explosionSmoke[index].dPosStart,
                    explosion.Velocity + RandomSprite.gs_explosionSmoke[index].dVel,
                    Vector3.Zero,

                    RandomSprite.gs_explosionSmoke[index].start,
                    RandomSprite.gs_explosionSmoke[index].end, 1.0f,
                    RandomSprite.gs_explosionSmoke[index].sizeStart,
                    RandomSprite.gs_explosionSmoke[index].sizeEnd,
                    RandomSprite.gs_explosionSmoke[index].rotation,
                    RandomSprite.gs_explosionSmoke[index].spriteNumber);

                m_particleSystems[0].AddParticle(
                eliminatingStutter + RandomSprite.gs_explosionSmoke[index].dPosStart,
                explosion.Velocity + RandomSprite.gs_explosionSmoke[index].dVel,
                Vector3.Zero,

                RandomSprite.gs_explosionSmoke[index].start,
                RandomSprite.gs_explosionSmoke[index].end, 1.0f,
                RandomSprite.gs_explosionSmoke[index].sizeStart,
                RandomSprite.gs_explosionSmoke[index].sizeEnd,
                RandomSprite.gs_explosionSmoke[index].rotation,
                RandomSprite.gs_explosionSmoke[index].spriteNumber);

                // index advances before the life check, so a dead child still uses up a sprite
                // variant and the remaining children's variants do not shift.
                for (int i = 0; i < explosion.NumChildren; i++)
                {
                    index = (index + 1) % 100;
                    if (explosion.ChildLife[i] <= 0)
                        continue;

                    Vector3 pos = explosion.ChildPosition[i];
                    Vector3 vel = explosion.ChildVelocity[i];
                    // Same rule as the main body: a child adds a flash only while its life is
                    // above 1, and adds smoke while its life is positive.
                    if (explosion.ChildLife[i] > 1.0f)
                        m_particleSystems[1].AddParticle(
                            pos + RandomSprite.gs_explosionFlashes[index].dPosStart,
                            vel + RandomSprite.gs_explosionFlashes[index].dVel,
                            Vector3.Zero,
                            RandomSprite.gs_explosionFlashes[index].start,
                            RandomSprite.gs_explosionFlashes[index].end, 1.0f,
                            RandomSprite.gs_explosionFlashes[index].sizeStart,
                            RandomSprite.gs_explosionFlashes[index].sizeEnd,
                            RandomSprite.gs_explosionFlashes[index].rotation,
                            RandomSprite.gs_explosionFlashes[index].spriteNumber);

                    m_particleSystems[1].AddParticle(
                pos + RandomSprite.gs_explosionSmoke[index].dPosStart,
                        vel + RandomSprite.gs_explosionSmoke[index].dVel,
                        Vector3.Zero,
                        RandomSprite.gs_explosionSmoke[index].start,
                        RandomSprite.gs_explosionSmoke[index].end, 1.0f,
                        RandomSprite.gs_explosionSmoke[index].sizeStart,
                        RandomSprite.gs_explosionSmoke[index].sizeEnd,
                        RandomSprite.gs_explosionSmoke[index].rotation,
                        RandomSprite.gs_explosionSmoke[index].spriteNumber);

                    m_particleSystems[0].AddParticle(
                pos + RandomSprite.gs_explosionSmoke[index].dPosStart,
                        vel + RandomSprite.gs_explosionSmoke[index].dVel,
                        Vector3.Zero,
                        RandomSprite.gs_explosionSmoke[index].start,
                        RandomSprite.gs_explosionSmoke[index].end, 1.0f,
                        RandomSprite.gs_explosionSmoke[index].sizeStart,
                        RandomSprite.gs_explosionSmoke[index].sizeEnd,
                        RandomSprite.gs_explosionSmoke[index].rotation,
                        RandomSprite.gs_explosionSmoke[index].spriteNumber);
                }
                // The accumulator is decremented after emitting rather than before, as the other
                // emitters do. The number of emissions per call is the same.
                explosion.EmitFlashFraction -= 1.0f;
                index = (index + 1) % 100;
            }
        }

        /// <summary>
        /// Builds one "lifetime count" pair per system, separated by three spaces, from each
        /// system's m_lifetime and its count of particles being drawn.
        /// </summary>
        public static void Log()
        {
            string s = "";
            for (int i = 0; i < m_particleSystems.Length; i++)
            {
                s += string.Format("{0} {1}   ", m_particleSystems[i].m_lifetime, m_particleSystems[i].GetDrawingParticleCount());
            }
        }
    }

}
