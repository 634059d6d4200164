using System.Linq;

namespace Asteroids
{
    // Size of the playfield indicates where the camera will travel

    public class GameConstants
    {
        /// <summary>
        /// Only one local gamer per machine.
        /// </summary>
        public const int MaxLocalGamers = 1;

        // How many players can connect at once
        public const int MaxTotalGamers = 16;

        // Defines 10 distinct cubic sectors, centered in Playfield:
        public const int SectorDivisor = 10;

        // Camera height off the playField
        public const float CameraHeight = 0f;

        // Objects are placed within these dimensions
        public const float PlayfieldSizeSky = 5000f;
        /// <summary>
        /// Rocks are placed within 2000; the kill range derived below is 2500.
        /// </summary>
        public const float PlayfieldSizeRoid = 2000;
        // Objects killed beyond this distance from Playfield center
        public const float PlayfieldSizeKillRoid = PlayfieldSizeRoid * 1.25f;
        /// <summary>
        /// Bullets use a much smaller bound than rocks.
        /// </summary>
        public const float PlayfieldSizeBullet = 500f;

        // Mini map size
        public const float MiniMapScale = 10;

        // Maximum number of bullets on the screen at once (must be evenly divisible by 4)
        public const int NumBullets = 1280;

        // Speed scalar for all bullets
        public const float BulletSpeedAdjustment = 800;

        // Bounding sphere for bullets
        public const float BulletSphereSize = 10;

        // How much health a bullet takes away
        public const float BulletDamage = 2;

        // Maximum number of bullet sound effects at once
        public const int BulletSoundMax = 150;

        // How much damage colliding with the player ship does to the health
        public const float ShipCollideDamage = 20;

        // Mass of all ships
        public const float ShipMass = 1.0f;
        // Maximum velocity that a ship can have in X AND Y at any one time
        public const float MaxVelocity = 145;

        // Maximum number of missiles on the screen at once
        public const int NumMissiles = 24;

        // Speed scalar for all missiles
        public const float MissileSpeedAdjustment = 50;

        // Bounding sphere for missiles
        public const float MissileSphereSize = 10;

        // How much health a missile takes away
        public const float MissileDamage = 10;

        // Total number of asteroids in the game world at once
        public const int NumAsteroids = 200;

        // Total number of comets in the game world at once
        public const int NumComets = 1;

        // Asteroid minimum speed
        public const float AsteroidMinSpeed = 1.0f;

        // Asteroid maximum speed
        public const float AsteroidMaxSpeed = 1.0f * 75;

        // Speed scalar for all asteroids
        public const float AsteroidSpeedAdjustment = 1;

        // Maximum number of concurrent explosions
        public const int NumExplosions = 100;

        // Maximum number of concurrent AI spaceships
        public const int NumAI = 16;

        // How close an AI ship can get to a player ship
        public const float AISafeDistance = 20000f;

        // Per-type scalar for collision detection
        // Appears in Ship
        public static readonly float[] ShipBoundingSphereScale = new float[] {
            0.8f  , // Bullet bounce box fudge factor for 0
            0.2f }; // Bullet bounce box fudge factor for 1
    }
}
