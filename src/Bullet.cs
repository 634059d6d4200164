/*
 * Runs every bullet in the game from one shared static pool. The host spawns bullets from a ship's
 * fire-rate bank into ring slots and queues each slot index in updateBullets. Clients rebuild a
 * slot from the shooter's current ship pose when given its index and state. Update moves live
 * bullets once per frame and keeps lastPosition as the start of that frame's travel, so
 * IntersectAsteroid and IntersectShip can test the segment from lastPosition to position as a ray.
 * Particle trails are attached per slot range and flushed on a hit or when a client slot is
 * reused. Initialize must run before anything indexes bulletList, because the slots start null.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Asteroids
{
    /// <summary>
    /// A fixed pool of GameConstants.NumBullets bullets indexed by slot. The host fills slots in
    /// ring order, and clients mirror them by index.
    /// </summary>
    public class Bullet
    {
        /// <summary>
        /// Next ring slot the host writes; it goes back to 0 at NumBullets, or when the slot found
        /// there is still active.
        /// </summary>
        public static int lastBulletIndex = 0;

        public static Bullet[] bulletList = new Bullet[GameConstants.NumBullets];

        /// <summary>
        /// Bumped once for each bullet the host spawns.
        /// </summary>
        public static int iterator = 0;

        public Vector3 position;
        /// <summary>
        /// Position at the start of the current frame's move; both collision tests cast their ray
        /// from here.
        /// </summary>
        public Vector3 lastPosition;

        public Vector3 velocity;

        float lastdt;

        /// <summary>
        /// Seconds left before Update retires the bullet: 2 when spawned on the host, 5 on a client
        /// mirror.
        /// </summary>
        public float lifeTime;

        public float lastShipSpeed;

        public int playerID;

        public bool isActive;


        /// <summary>
        /// Inclusive slot range handed to FlushBulletParticles; a negative start skips the flush.
        /// </summary>
        public int psStartIndex;
        public int psEndIndex;

        /// <summary>
        /// Sector of the latest position, written by Update on the host only while a sector map
        /// exists; SectorSort orders by it.
        /// </summary>
        public int lastSectorMapIndex;

        /// <summary>
        /// Comparison for sorting the pool: active bullets come before inactive ones, and within
        /// each group lower sector indices come first. An active bullet in sector 7 sorts before an
        /// inactive one in sector 2, and two active ones in sectors 5 and 3 compare as 1, which
        /// puts sector 3 first.
        /// </summary>
        public static int SectorSort(Bullet lhs, Bullet rhs)
        {
            if (lhs.isActive == rhs.isActive)
                return lhs.lastSectorMapIndex.CompareTo(rhs.lastSectorMapIndex);
            else if (lhs.isActive)
                return -1;
            else
                return 1;
        }

        /// <summary>
        /// Gives every slot a fresh Bullet, which starts inactive, and sends the host's write
        /// position back to slot 0.
        /// </summary>
        public static void Initialize()
        {
            for (int i = 0; i < GameConstants.NumBullets; i++)
            {
                bulletList[i] = new Bullet();
            }
            lastBulletIndex = 0;
        }

        /// <summary>
        /// Client side of a host spawn or removal. The slot is set to the given state and, when
        /// active, refilled from the shooter's current ship pose rather than from the host's
        /// position and velocity, with its own random speed and a 5 second life.
        /// </summary>
        public static void UpdateClientBullet(int index, bool active, int playerId)
        {
            var bullet = bulletList[index];

            // A live slot that is reused first loses its old trail, so the new bullet's particles
            // do not join the previous one's.
            if (bullet.isActive && bullet.psStartIndex >= 0)
            {
                Particle3DSample.ParticleSystemManager.FlushBulletParticles(bullet.psStartIndex,bullet.psEndIndex);
            }

            Player player = Game1.globalHelpers.FindPlayerByID(playerId);
            // With the shooter gone the slot cannot be fired again, so it is left inactive.
            if (player == null) { bullet.isActive = false; return; }

            bullet.isActive = active;
            if (bullet.isActive)
            {
                Ship ship = player.ship;

                
                // Muzzle offset in ship space, per ship type as on the host; the side comes from
                // gun and flips after each shot, so shots alternate left and right.
                if (ship.m_typeIndex == 0)
                    bullet.position = new Vector3(ship.gun * 2.5f, -3, -10);
                else
                    bullet.position = new Vector3(ship.gun * 2.0f, -2, -8.5f);

                bullet.position = Vector3.Transform(bullet.position, ship.Rotation);

                // Speed is BulletSpeedAdjustment times a random factor in [0.8, 1.0); a NextDouble
                // of 0.5 gives 0.9 times the adjustment. The client makes its own draw, so its
                // speed can differ from the host's.
                bullet.velocity =
                     Vector3.Transform(Vector3.Forward, ship.Rotation) *
                     (GameConstants.BulletSpeedAdjustment * (0.8f + 0.2f * (float)Particle3DSample.ParticleSystem.gs_random.NextDouble()));

                bullet.lastShipSpeed = ship.LastSpeed;

                bullet.position += ship.Position;

                // Starting lastPosition at the muzzle makes the first frame's ray begin where the
                // bullet appears.
                bullet.lastPosition = bullet.position;

                bullet.playerID = player.playerId;
                bullet.lifeTime = 5;
                ship.gun = -ship.gun;

                Particle3DSample.ParticleSystemManager.AddBulletParticles(player, index, index);
            }
        }
        /// <summary>
        /// Host spawn path. Frame time is banked in bulletTimeFraction, and one bullet fires for
        /// each whole bulletRate in the bank. With bulletRate 0.1, a bank of 0.05 and dt 0.17, the
        /// bank reaches 0.22, two bullets fire and 0.02 stays for the next call. Any exception is
        /// caught and its stack trace printed, which ends firing for that call.
        /// </summary>
        public static void AddBulletServer(Player player, float dt)
        {
            try
            {
                Ship ship = player.ship;
                ship.bulletTimeFraction += dt;

                float bulletRate = player.ship.bulletRate;

                // First slot written in this call; together with lastBulletIndex it bounds the
                // particle range added after the loop.
                int startIndex = lastBulletIndex;


                while (ship.bulletTimeFraction >= bulletRate)
                {
                    Bullet bullet = bulletList[lastBulletIndex];
                    // If the next ring slot is still in use, the bullets fired so far get their
                    // particles, the write position goes back to slot 0 and firing stops for this
                    // frame, though leftover time stays banked.
                    if (bullet.isActive)
                    {
                        if (startIndex < lastBulletIndex)
                            Particle3DSample.ParticleSystemManager.AddBulletParticles(player, startIndex, lastBulletIndex - 1);
                        lastBulletIndex = 0;
                        startIndex = 0;
                        break;
                    }
                    bullet.isActive = true;

                    if (ship.m_typeIndex == 0)
                    {
                        bullet.position = new Vector3(ship.gun * 2.5f, -3, -10);
                    }
                    else
                    {
                        bullet.position = new Vector3(ship.gun * 2.0f, -2, -8.5f);
                    }
                    // The ship-space muzzle offset is rotated into world space before the ship
                    // position is added, so the gun follows the ship's orientation.
                    bullet.position = Vector3.Transform(bullet.position, ship.Rotation);

                    bullet.velocity =
                            Vector3.Transform(Vector3.Forward, ship.Rotation) *
                            (GameConstants.BulletSpeedAdjustment * (0.8f + 0.2f * (float)Particle3DSample.ParticleSystem.gs_random.NextDouble()));

                    bullet.lastShipSpeed = ship.LastSpeed;

                    bullet.position += ship.Position;

                    bullet.lastPosition = bullet.position;

                    bullet.playerID = player.playerId;
                    bullet.lifeTime = 2;
                    ship.bulletTimeFraction -= bulletRate;
                    ship.gun = -ship.gun;

                    Game1.globalHelpers.updateBullets.Add(lastBulletIndex);

                    lastBulletIndex++;

                    // Reaching the end of the pool wraps to slot 0 and empties the bank, so the
                    // loop stops there and no leftover time carries over.
                    if (lastBulletIndex == GameConstants.NumBullets)
                    {
                        lastBulletIndex = 0;
                        ship.bulletTimeFraction = 0.0f;
                    }
                    iterator++;
                }
                if (lastBulletIndex == GameConstants.NumBullets)
                {
                    ship.bulletTimeFraction = 0.0f;
                    lastBulletIndex = 0;
                }

                // With NumBullets taken as 100 for illustration: starting at 98, two shots fill
                // slots 98 and 99 and wrap the position to 0, so particles go on 98 to 99 and the
                // second range is empty.
                if (startIndex != lastBulletIndex)
                {
                    // If the write position wrapped, particles go on two ranges: from start to
                    // the last slot, then from 0 up to the new position.
                    if (startIndex > lastBulletIndex)
                    {
                        Particle3DSample.ParticleSystemManager.AddBulletParticles(player, startIndex, GameConstants.NumBullets - 1);
                        startIndex = 0;
                    }

                    if (startIndex < lastBulletIndex)
                        Particle3DSample.ParticleSystemManager.AddBulletParticles(player, startIndex, lastBulletIndex - 1);
                }
            }
            catch (Exception e) { Console.WriteLine(e.StackTrace); }
        }

        /// <summary>
        /// Every local fire request is counted in localBullets, but bullets are spawned here only
        /// on the host; other peers receive their slots through UpdateClientBullet.
        /// </summary>
        public static void AddBulletLocal(Player player, float dt)
        {
            Game1.globalHelpers.localBullets++;
            if (Game1.globalHelpers.networkSession.IsHost)
                AddBulletServer(player, dt);
        }

        /// <summary>
        /// Per-frame step over the whole pool. A bullet whose life runs out is deactivated and
        /// skipped without moving.
        /// </summary>
        public static void Update(float dt)
        {
            foreach (Bullet bullet in bulletList)
            {
                if (bullet.isActive)
                {
                    bullet.lifeTime -= dt;
                    if (bullet.lifeTime <= 0.0f)
                    {
                        bullet.isActive = false;
                        continue;
                    }
                    // lastPosition has to be saved before the move, so that the collision tests
                    // see exactly this frame's travel.
                    bullet.lastPosition = bullet.position;
                    bullet.position += bullet.velocity * dt;

                    if (Game1.globalHelpers.networkSession.IsHost && Game1.globalHelpers.m_serverClass.m_sectorMap != null)
                        bullet.lastSectorMapIndex = SectorMap.GetMySectorIndex(bullet.position);
                }
            }
        }

        /// <summary>
        /// Swept test: a ray from lastPosition along the velocity direction counts as a hit only if
        /// its entry distance lies within this frame's travel, compared as squares to avoid a
        /// square root. If the bullet moved 3 units (9 squared), an entry at 2 (4) hits and an
        /// entry at 4 (16) misses. The asteroid's overall sphere filters first, and its per-type
        /// spheres decide.
        /// </summary>
        public void IntersectAsteroid(Asteroid other)
        {
            Ray ray = new Ray();
            ray.Position = lastPosition;
            ray.Direction = Vector3.Normalize(velocity);

            float? collide = other.boundSph.Intersects(ray);
            if (collide != null && (collide*collide) < Vector3.DistanceSquared(this.lastPosition, this.position))
            {
                //try more detailed check
                int numSpheres = Asteroid.gs_asteroidCollisionSpheres[other.m_typeIndex].Length;
                bool hit = false;
                for (int i=0;i<numSpheres && !hit;i++)
                {
                    // BoundingSphere is a struct, so changing this copy leaves the shared per-type
                    // table untouched. Its local center is scaled and rotated with the asteroid
                    // and offset from the overall center, and its radius grows by size times 2.
                    BoundingSphere boundSph = Asteroid.gs_asteroidCollisionSpheres[other.m_typeIndex][i];
                    boundSph.Center = other.boundSph.Center + 
                                        Vector3.Transform(boundSph.Center, 
                                                            other.modelScaleTransform*Matrix.CreateFromQuaternion(other.rotation));
                    boundSph.Radius *= other.size*2.0f;

                    collide = boundSph.Intersects(ray);
                    hit = collide != null && ((collide * collide) < Vector3.DistanceSquared(this.lastPosition, this.position));
                }

                // A ray that passes the coarse sphere but none of the fine spheres leaves the
                // bullet flying.
                if (!hit)
                    return;

                isActive = false;
                if (psStartIndex >= 0)
                {
                    Particle3DSample.ParticleSystemManager.FlushBulletParticles(psStartIndex,psEndIndex);
                }
            }
        }

        /// <summary>
        /// Same segment test as IntersectAsteroid, run against the ship's Bounds alone. On a hit
        /// the bullet is retired, the ship takes BulletDamage credited to the player found by
        /// playerID, and the trail is flushed.
        /// </summary>
        public void IntersectShip(Ship other)
        {
            Ray ray = new Ray();
            ray.Position = lastPosition;
            ray.Direction = Vector3.Normalize(velocity);

            float? collide = other.Bounds.Intersects(ray);
            if (collide != null && (collide*collide) < Vector3.DistanceSquared(this.lastPosition,this.position))
            { 
               
                this.isActive = false;
                other.Damage(GameConstants.BulletDamage,Game1.globalHelpers.FindPlayerByID(this.playerID));
                if (psStartIndex >= 0)
                {
                    Particle3DSample.ParticleSystemManager.FlushBulletParticles(psStartIndex,psEndIndex);
                }
            }
        }
    }
}
