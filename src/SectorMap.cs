/*
 * Buckets asteroids, ships, bullets and missiles into a 10 by 10 by 10 grid of cubic sectors, so
 * that each sector's occupants form one contiguous run in a sorted array. Initialize clears the
 * four 1000-entry index tables and copies the global entity lists into per-type sort arrays.
 * InitializeShips builds the ship array separately. Each Update*Indexes call sorts its array and
 * rewrites its table so that entry i gives the first and last positions whose lastSectorMapIndex
 * equals i. GetMySectorIndex turns a world position into such a sector number.
 */
using System;
using System.Linq;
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
    public class SectorMap
    {
        /// <summary>
        /// Side length of one sector in world units; with the 5000 shift in GetMySectorIndex, ten
        /// sectors cover each axis.
        /// </summary>
        public const int sectorSize = 1001;
        /// <summary>
        /// STACK, ROW and COL are the index strides for one step in Z, Y and X, so a sector number
        /// is z*100 + y*10 + x.
        /// </summary>
        public const int STACK = 100;
        public const int ROW = 10;
        public const int COL = 1;

        /// <summary>
        /// Each table has one entry per sector number. Start and End are inclusive positions in the
        /// matching SectorSort array, and both are -1 when the sector is empty.
        /// </summary>
        public SectorIndex[] roidIndex;
        public SectorIndex[] shipIndex;
        public SectorIndex[] bulletIndex;
        public SectorIndex[] missileIndex;
        public CheckNine[] NineCheck = new CheckNine[9];
        public Asteroid[] RoidSectorSort = new Asteroid[GameConstants.NumAsteroids];
        public Bullet[] BulletSectorSort = new Bullet[GameConstants.NumBullets];
        public Missile[] MissileSectorSort = new Missile[GameConstants.NumMissiles];
        public Ship[] ShipSectorSort;
        public bool isInitialized;

        public void Initialize()
        {
            roidIndex = new SectorIndex[(int)(Math.Pow(10.0, 3.0))];
            for (int i = 0; i < roidIndex.Count(); i++)
            {
                roidIndex[i].Start = -1;
                roidIndex[i].End = -1;
            }

            shipIndex = new SectorIndex[(int)(Math.Pow(10.0, 3.0))];
            for (int i = 0; i < shipIndex.Count(); i++)
            {
                shipIndex[i].Start = -1;
                shipIndex[i].End = -1;
            }

            bulletIndex = new SectorIndex[(int)(Math.Pow(10.0, 3.0))];
            for (int i = 0; i < bulletIndex.Count(); i++)
            {
                bulletIndex[i].Start = -1;
                bulletIndex[i].End = -1;
            }

            missileIndex = new SectorIndex[(int)(Math.Pow(10.0, 3.0))];
            for (int i = 0; i < missileIndex.Count(); i++)
            {
                missileIndex[i].Start = -1;
                missileIndex[i].End = -1;
            }
            // The global lists must already be filled, because every slot up to NumAsteroids,
            // NumBullets and NumMissiles is read here.
            for (int i = 0; i < GameConstants.NumAsteroids; i++)
            {
                RoidSectorSort[i] = Asteroid.gs_asteroidList[i];
            }

            for (int i = 0; i < GameConstants.NumBullets; i++)
            {
                BulletSectorSort[i] = Bullet.bulletList[i];
            }

            for (int i = 0; i < GameConstants.NumMissiles; i++)
            {
                MissileSectorSort[i] = Missile.missileList[i];
            }

            // dIndex equals dx + dy*ROW, plus STACK for entries 0–4. Those five step one Z layer
            // up (100, 101, 109, 110, 111), and entries 5–8 repeat the last four offsets in the
            // same layer (1, 9, 10, 11). For example, entry 2 is -1 + 10 + 100 = 109.
            NineCheck[0] = new CheckNine(0, 0, STACK);
            NineCheck[1] = new CheckNine(1, 0, STACK + 1);
            NineCheck[2] = new CheckNine(-1, 1, STACK + ROW - 1);
            NineCheck[3] = new CheckNine(0, 1, STACK + ROW);
            NineCheck[4] = new CheckNine(1, 1, STACK + ROW + 1);
            NineCheck[5] = new CheckNine(1, 0, STACK + 1 - STACK);
            NineCheck[6] = new CheckNine(-1, 1, STACK + ROW - 1 - STACK);
            NineCheck[7] = new CheckNine(0, 1, STACK + ROW - STACK);
            NineCheck[8] = new CheckNine(1, 1, STACK + ROW + 1 - STACK);

            isInitialized = true;
        }

        public void InitializeShips()
        {
            int iterator = 0;
            // The size is fixed at call time from the session's gamer count plus the AI slot
            // count. Network players fill the front and AI ships follow them.
            ShipSectorSort = new Ship[Game1.globalHelpers.aiPlayers.Length + Game1.globalHelpers.networkSession.AllGamers.Count];

            foreach (var gamer in Game1.globalHelpers.networkSession.AllGamers)
            {
                // Each gamer's Tag is expected to hold a Player.
                var networkPlayer = gamer.Tag as Player;
                ShipSectorSort[iterator] = networkPlayer.ship;
                iterator++;
            }

            for (int i = 0; i < Game1.globalHelpers.aiPlayers.Length; i++)
            {
                // An empty AI slot gets a new Player set up by Initilialize(null) and MakeAI, so
                // after this loop no aiPlayers entry is null.
                if (Game1.globalHelpers.aiPlayers[i] == null)
                {
                    Game1.globalHelpers.aiPlayers[i] = new Player();
                    Game1.globalHelpers.aiPlayers[i].Initilialize(null);
                    Game1.globalHelpers.aiPlayers[i].MakeAI();
                }

                ShipSectorSort[iterator] = Game1.globalHelpers.aiPlayers[i].ship;
                iterator++;
            }
        }

        public void UpdateRoidIndexes()
        {
            // The scan below relies on the array ending up in ascending lastSectorMapIndex order,
            // so that each sector's asteroids sit in one run.
            Array.Sort(RoidSectorSort, Asteroid.SectorSort);
            
            SectorIndex[] buffer = roidIndex;
            Asteroid[] source = RoidSectorSort;

            int indexLength = buffer.Length;
            int sourceLength = source.Length;
            int sourceIterator = 0;
            
            // This is one pass over all sector numbers with a single cursor into the sorted array.
            // A sector is empty when the array is used up or the next entry belongs to a higher
            // sector; otherwise the cursor moves past every entry in that sector. For example,
            // sorted sectors [3, 3, 7] give entry 3 = (0, 1), entry 7 = (2, 2) and -1 everywhere
            // else.
            for (int i = 0; i < indexLength; i++)
            {
                if (sourceIterator == sourceLength || i < source[sourceIterator].lastSectorMapIndex)
                {
                    buffer[i].Start = -1;
                    buffer[i].End = -1;
                    continue;
                }

                buffer[i].Start = sourceIterator;
                for (;((sourceIterator < sourceLength) && (source[sourceIterator].lastSectorMapIndex == i)); sourceIterator++)
                { }
                buffer[i].End = sourceIterator - 1;
            }
        }

        public void UpdateShipIndexes()
        {
            // Returns until InitializeShips has built the ship array.
            if (ShipSectorSort == null) return;

            // Sorts directly on lastSectorMapIndex, ascending, as the shared scan needs.
            Array.Sort(ShipSectorSort, delegate (Ship ship, Ship ship2) { return ship.lastSectorMapIndex.CompareTo(ship2.lastSectorMapIndex); });
            
            SectorIndex[] buffer = shipIndex;
            Ship[] source = ShipSectorSort;

            int indexLength = buffer.Length;
            int sourceLength = source.Length;
            int sourceIterator = 0;

            for (int i = 0; i < indexLength; i++)
            {
                if (sourceIterator == sourceLength || i < source[sourceIterator].lastSectorMapIndex)
                {
                    buffer[i].Start = -1;
                    buffer[i].End = -1;
                    continue;
                }

                buffer[i].Start = sourceIterator;
                for (; ((sourceIterator < sourceLength) && (source[sourceIterator].lastSectorMapIndex == i)); sourceIterator++)
                { }
                buffer[i].End = sourceIterator - 1;
            }
        }

        public void UpdateBulletIndexes()
        {
            int indexLength = bulletIndex.Length;
            int sourceLength = BulletSectorSort.Length;

            // When Bullet.lastBulletIndex is 0, the sort and scan are skipped and only each
            // sector's Start is set to -1.
            if (Bullet.lastBulletIndex == 0)
            {
                for (int i = 0; i < indexLength; i++)
                    bulletIndex[i].Start = -1;
            
                return;
            }

            Array.Sort(BulletSectorSort, Bullet.SectorSort);

            // The live range ends at the first inactive bullet, so the scan relies on
            // Bullet.SectorSort placing inactive bullets after active ones. If none is inactive,
            // sourceLength stays at the full array length.
            for(int i = 0; i < GameConstants.NumBullets; i++)
            {
                if(BulletSectorSort[i].isActive == false)
                {
                    sourceLength = i;
                    break;
                }
            }

            int sourceIterator = 0;

            for (int i = 0; i < indexLength; i++)
            {
                if (sourceIterator == sourceLength || i < BulletSectorSort[sourceIterator].lastSectorMapIndex)
                {
                    bulletIndex[i].Start = -1;
                    bulletIndex[i].End = -1;
                    continue;
                }

                bulletIndex[i].Start = sourceIterator;
                for (; ((sourceIterator < sourceLength) && 
                        (BulletSectorSort[sourceIterator].lastSectorMapIndex == i)); 
                        sourceIterator++)
                { }
                bulletIndex[i].End = sourceIterator - 1;
            }
        }

        public void UpdateMissileIndexes()
        {
            int indexLength = missileIndex.Length;
            int sourceLength = MissileSectorSort.Length;

            // There is no early exit here, so the sort and the full rewrite run on every call. If
            // the first sorted missile is inactive, sourceLength becomes 0 and every sector is set
            // to -1.
            Array.Sort(MissileSectorSort, Missile.SectorSort);

            for (int i = 0; i < GameConstants.NumMissiles; i++)                                    // stop at the first inactive missile in the sorted array
            {
                if (MissileSectorSort[i].isActive == false)
                {
                    sourceLength = i;
                    break;
                }
            }

            int sourceIterator = 0;                                           // start with lowest index
            
            for (int i = 0; i < indexLength; i++)
            {
                if (sourceIterator == sourceLength || 
                    i < MissileSectorSort[sourceIterator].lastSectorMapIndex)
                {
                    missileIndex[i].Start = -1;
                    missileIndex[i].End = -1;
                    continue;
                }
                
                missileIndex[i].Start = sourceIterator;                 // Save lowest missile index in sector
                
                // advance while the missile is active and in this sector
                for (; ((sourceIterator < sourceLength) && 
                        (MissileSectorSort[sourceIterator].lastSectorMapIndex == i &&
                        MissileSectorSort[sourceIterator].isActive == true));
                        sourceIterator++) 
                { }

                missileIndex[i].End = sourceIterator - 1;
            }
        }

        public static int GetMySectorIndex(Vector3 position)
        {
            // Each axis is shifted by 5000, truncated to int and divided by 1001, which gives 0–9
            // while the truncated value lies in 0..10009; outside that an axis can give 10 or a
            // negative value. For example, the origin gives 5000/1001 = 4 on each axis, so 4*100 +
            // 4*10 + 4 = 444.
            int indexZ = (((int)(position.Z + 5000f)) / sectorSize) * STACK;
            int indexY = (((int)(position.Y + 5000f)) / sectorSize) * ROW;
            int indexX = (((int)(position.X + 5000f)) / sectorSize);
            return indexZ + indexY + indexX;
        }
    }
}
