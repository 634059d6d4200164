/*
 * Runs the server-side collision pass over sectors held by a SectorMap. Initialize builds the map
 * and its asteroid, ship, bullet and missile indexes, where each sector maps to an inclusive
 * Start..End range in a sector-sorted array and -1 marks an empty sector. CheckCollisions rebuilds
 * those indexes on each call and walks 1000 sectors addressed as i*100 + j*10 + k. In each sector
 * it tests asteroids against asteroids, bullets, missiles and ships in the sector and its
 * neighbours, and tests ships against each other and against other players' bullets and missiles.
 * It ends by gathering every asteroid marked serverDirty into the shared gs_updateAsteroids list.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using System.Diagnostics;

namespace Asteroids
{
    public class ServerClass
    {
        /// <summary>
        /// Index strides for the sector loops: STACK is the step per i layer, ROW the step per j
        /// row, and k advances by one through index++.
        /// </summary>
        public const int STACK = 100;
        public const int ROW = 10;
        public const int COL = 1;
        public SectorMap m_sectorMap;
        /// <summary>
        /// Cycles through 0..4 and picks which asteroid offsets are tested on this call. The reset
        /// at &gt; 4 matches collisionIndexAmount being 5; together they cover every offset once in
        /// five calls, so changing one without the other changes which pairs are ever tested.
        /// </summary>
        private int collisionTurn;                  // changes what objects intersect with an asteroid
        /// <summary>
        /// Set only in Initialize, from the length of roidIndex; it is the upper bound used to skip
        /// neighbour sectors.
        /// </summary>
        private int totalSectorCount;


        Stopwatch sw = new Stopwatch();
        /// <summary>
        /// Times only the index rebuild at the start of CheckCollisions.
        /// </summary>
        Stopwatch sortSw = new Stopwatch();

        int collisionIndexAmount = 5; // increasing makes it faster but less accurate, decreasing makes it slower but more accurate, 5 seems soft spot


        public ServerClass()
        {
        }

        /// <summary>
        /// Must run before CheckCollisions, which returns at once while m_sectorMap is null or not
        /// initialized.
        /// </summary>
        public void Initialize()
        {
            m_sectorMap = new SectorMap();
            m_sectorMap.Initialize();
            m_sectorMap.UpdateRoidIndexes();
            m_sectorMap.UpdateShipIndexes();
            m_sectorMap.UpdateBulletIndexes();
            m_sectorMap.UpdateMissileIndexes();

            // Taken from the asteroid index alone, so the other indexes are assumed to have the
            // same sector count.
            totalSectorCount = m_sectorMap.roidIndex.Count(); 
            
        }

        public void CheckCollisions()
        {
            // An early return here also skips advancing collisionTurn and rebuilding the
            // dirty-asteroid list.
            if (m_sectorMap == null || !m_sectorMap.isInitialized)
            {
                return; 
            }
            if (collisionTurn > 4)
            {
                collisionTurn = 0;
            }

            // The indexes are rebuilt on each call so that every Start..End range matches the
            // objects' current sectors before any test reads them.
            sortSw.Reset();
            sortSw.Start();
            m_sectorMap.UpdateRoidIndexes();
            m_sectorMap.UpdateShipIndexes();
            m_sectorMap.UpdateBulletIndexes();
            m_sectorMap.UpdateMissileIndexes();
            sortSw.Stop();

            for (int i = 0; i < ROW; i++)
            {
                for (int j = 0; j < ROW; j++)
                {
                    // Example: i = 2 and j = 3 give 230, and the k loop with index++ then visits
                    // sectors 230 to 239.
                    int index = i * STACK + j * ROW;
                    for (int k = 0; k < 10; k++)
                    {
                        int roid_Start = m_sectorMap.roidIndex[index].Start;
                        int roid_End = m_sectorMap.roidIndex[index].End;
                        int ship_Start;
                        int ship_End;
                        int tempIndex;
                        int bullet_Start;
                        int bullet_End;
                        int missile_Start;
                        int missile_End;

                        // A negative Start means the sector holds no asteroids, so only the ship
                        // checks below run for it.
                        if (roid_Start >= 0)
                        {                            
                            // CHECK ASTEROID/OTHER COLLISIONS
                            for (int k2 = roid_Start; k2 <= roid_End; k2++)
                            {
                                Asteroid asteroid = m_sectorMap.RoidSectorSort[k2];
                                // Null or inactive slots in the sorted array are skipped and take
                                // part in no test this call.
                                if (asteroid == null || !asteroid.isActive)
                                {
                                    continue;
                                }

                                // CHECK ASTEROID/ASTEROID COLLISIONS
                                int tempAsterIndex2 = k2 + collisionTurn + 1; // + 1 so it doesn't check self
                                // With stride 5 and turn t, a partner at distance d is tested only
                                // when d - 1 leaves remainder t when divided by 5. Example: k2 =
                                // 10 with turn 2 tests 13, 18, 23 and so on up to roid_End.
                                while (tempAsterIndex2 <= roid_End)
                                {
                                    asteroid.Intersect(m_sectorMap.RoidSectorSort[tempAsterIndex2]);
                                    tempAsterIndex2 += collisionIndexAmount;
                                }
                                // CHECK NINECHECK COLLISIONS
                                for (int i2 = 0; i2 < 9; i2++)
                                {                                   
                                    // Each NineCheck entry gives a neighbour's index offset plus
                                    // its dx and dy steps; the three tests below skip the entry
                                    // when the combined index passes totalSectorCount, when k + dx
                                    // leaves 0..9, or when j + dy reaches 10.
                                    int dIndex = index + m_sectorMap.NineCheck[i2].dIndex;
                                    if (dIndex >= totalSectorCount)
                                    {
                                        continue; // out of bounds   
                                    }
                                    // dx moves along k, the innermost axis, and dy moves along j.
                                    int dx = k + m_sectorMap.NineCheck[i2].dx;
                                    if (dx < 0 || dx >= 10) 
                                    {
                                        continue;
                                    }
                                    int dy = j + m_sectorMap.NineCheck[i2].dy;
                                    if (dy >= 10)
                                    {
                                        continue;
                                    }

                                    // SAME INDEX CHECK - MOST USEFUL?
                                    tempIndex = m_sectorMap.roidIndex[dIndex].Start;
                                    if (tempIndex != -1)
                                    {
                                        // The neighbour's asteroids use the same stride and turn
                                        // offset as within the sector, from its first asteroid on
                                        // (there is no self to skip there).
                                        int tempAsterIndex = tempIndex + collisionTurn;
                                        int tempAsterEnd = m_sectorMap.roidIndex[dIndex].End;
                                        while (tempAsterIndex <= tempAsterEnd)
                                        {
                                            asteroid.Intersect(m_sectorMap.RoidSectorSort[tempAsterIndex]);
                                            tempAsterIndex += collisionIndexAmount;
                                        }
                                    }
                                    

                                    // BULLET CHECK
                                    bullet_Start = m_sectorMap.bulletIndex[dIndex].Start;
                                    // Unlike the asteroid/asteroid test, bullets, missiles and
                                    // ships are tested on every call, one by one with no stride.
                                    if (bullet_Start != -1)
                                    {
                                        bullet_End = m_sectorMap.bulletIndex[dIndex].End;
                                        for (int bullet_index = bullet_Start;
                                            bullet_index <= bullet_End;
                                            bullet_index++)
                                        {
                                            Bullet bullet = m_sectorMap.BulletSectorSort[bullet_index];
                                            // Inactive bullets are skipped; the same rule holds
                                            // for the missiles and ships below.
                                            if (bullet.isActive)
                                            {
                                                bullet.IntersectAsteroid(asteroid);
                                            }
                                        }
                                    }
                                    // MISSILE CHECK
                                    missile_Start = m_sectorMap.missileIndex[dIndex].Start;
                                    if (missile_Start != -1)
                                    {
                                        missile_End = m_sectorMap.missileIndex[dIndex].End;
                                        for (int missile_index = missile_Start;
                                            missile_index <= missile_End;
                                            missile_index++)
                                        {
                                            // foreach missile in the sector
                                            Missile missile = m_sectorMap.MissileSectorSort[missile_index];

                                            if (missile.isActive)
                                            {
                                                missile.IntersectAsteroid(asteroid);
                                            }
                                        }
                                    }


                                    // SHIP CHECK
                                    ship_Start = m_sectorMap.shipIndex[dIndex].Start;
                                    ship_End = m_sectorMap.shipIndex[dIndex].End;
                                    if (ship_Start != -1)
                                    {
                                        ship_End = m_sectorMap.shipIndex[dIndex].End;
                                        for (int ship_Index = ship_Start;
                                            ship_Index <= ship_End;
                                            ship_Index++)
                                        {
                                            // foreach ship in the sector
                                            Ship ship = m_sectorMap.ShipSectorSort[ship_Index];

                                            if (ship.isActive)
                                            {
                                                ship.IntersectAsteroid(asteroid);
                                            }
                                        }
                                    }
                                }
                                // The neighbour checks above run whatever the asteroid's state,
                                // but the same-sector bullets, missiles and ships are tested only
                                // if isActive is still true at this point.
                                if (asteroid.isActive)
                                {

                                    // BULLET CHECK
                                    bullet_Start = m_sectorMap.bulletIndex[index].Start;
                                    if (bullet_Start != -1)
                                    {
                                        bullet_End = m_sectorMap.bulletIndex[index].End;
                                        for (int bullet_index = bullet_Start;
                                            bullet_index <= bullet_End;
                                            bullet_index++)
                                        {
                                            Bullet bullet = m_sectorMap.BulletSectorSort[bullet_index];
                                            if (bullet.isActive)
                                            {
                                                bullet.IntersectAsteroid(asteroid);
                                            }
                                        }
                                    }

                                    // MISSILE CHECK
                                    missile_Start = m_sectorMap.missileIndex[index].Start;
                                    if (missile_Start != -1)
                                    {
                                        missile_End = m_sectorMap.missileIndex[index].End;
                                        for (int missile_index = missile_Start;
                                            missile_index <= missile_End;
                                            missile_index++)
                                        {
                                            // foreach missile in the sector
                                            Missile missile = m_sectorMap.MissileSectorSort[missile_index];

                                            if (missile.isActive)
                                            {
                                                missile.IntersectAsteroid(asteroid);
                                            }
                                        }
                                    }


                                    // SHIP CHECK
                                    ship_Start = m_sectorMap.shipIndex[index].Start;
                                    if (ship_Start != -1)
                                    {
                                        ship_End = m_sectorMap.shipIndex[index].End;
                                        for (int ship_Index = ship_Start;
                                            ship_Index <= ship_End;
                                            ship_Index++)
                                        {
                                            // foreach ship in the sector
                                            Ship ship = m_sectorMap.ShipSectorSort[ship_Index];

                                            if (ship.isActive)
                                            {
                                                ship.IntersectAsteroid(asteroid);
                                            }
                                        }
                                    }
                                }
                            }                           
                        }

                       
                        // This runs for each sector, even ones with no asteroids, because ship
                        // tests do not depend on the asteroid ranges.
                        ship_Start = m_sectorMap.shipIndex[index].Start;
                        if (ship_Start >= 0)
                        {
                            ship_End = m_sectorMap.shipIndex[index].End;

                            // CHECK SHIP-SHIP COLLISIONS
                            for (int ship_index = ship_Start; ship_index <= ship_End; ship_index++)
                            {
                                Ship ship1 = m_sectorMap.ShipSectorSort[ship_index];
                                // Null or inactive ships are neither tested nor used as the first
                                // ship of a pair.
                                if (ship1 == null || !ship1.isActive)
                                {
                                    continue;
                                }

                                // Starting after ship1 tests each pair of ships in the sector once
                                // per call, with no stride.
                                for (int ship2_index = ship_index + 1;
                                    ship2_index <= ship_End;
                                    ship2_index++)
                                {
                                    ship1.IntersectShip(m_sectorMap.ShipSectorSort[ship2_index]);
                                }

                                // BULLET CHECK
                                bullet_Start = m_sectorMap.bulletIndex[index].Start;
                                if (bullet_Start != -1)
                                {
                                    bullet_End = m_sectorMap.bulletIndex[index].End;
                                    for (int bullet_index = bullet_Start; 
                                        bullet_index <= bullet_End; 
                                        bullet_index++)
                                    {
                                        // foreach bullet in the sector
                                        Bullet bullet = m_sectorMap.BulletSectorSort[bullet_index];

                                        if (bullet.isActive)
                                        {
                                            // Bullets whose playerID matches this ship's player
                                            // are skipped, so a player's own bullets never hit
                                            // their ship.
                                            if (bullet.playerID != ship1.player.playerId)
                                            {
                                                bullet.IntersectShip(ship1);
                                            }                                            
                                        }
                                    }
                                }


                                // MISSILE CHECK
                                missile_Start = m_sectorMap.missileIndex[index].Start;

                                if (missile_Start != -1)
                                {
                                    missile_End = m_sectorMap.missileIndex[index].End;
                                    for (int missile_index = missile_Start;
                                        missile_index <= missile_End;
                                        missile_index++)
                                    {
                                        // foreach missile in the sector
                                        Missile missile = m_sectorMap.MissileSectorSort[missile_index];

                                        if (missile.isActive)
                                        {
                                            // The same owner rule as for bullets, here compared
                                            // through the missile's playerId.
                                            if (missile.playerId != ship1.player.playerId)
                                            {
                                                missile.IntersectShip(ship1);
                                            }
                                        }
                                    }
                                }

                                // For ships, neighbour sectors add only bullets and missiles;
                                // ships in neighbouring sectors are not tested against ship1.
                                for (int i2 = 0; i2 < 9; i2++)
                                {
                                    int dIndex = index + m_sectorMap.NineCheck[i2].dIndex;
                                    if (dIndex >= totalSectorCount)
                                    {
                                        continue; // out of bounds
                                    }
                                    int dx = k + m_sectorMap.NineCheck[i2].dx;
                                    if (dx < 0 || dx >= 10)
                                    {
                                        continue;
                                    }
                                    int dy = j + m_sectorMap.NineCheck[i2].dy;
                                    if (dy >= 10)
                                    {
                                        continue;
                                    }

                                    // BULLET CHECK
                                    bullet_Start = m_sectorMap.bulletIndex[dIndex].Start;
                                    if (bullet_Start != -1)
                                    {
                                        bullet_End = m_sectorMap.bulletIndex[dIndex].End;
                                        for (int bullet_index = bullet_Start;
                                            bullet_index <= bullet_End;
                                            bullet_index++)
                                        {
                                            // foreach bullet in the sector
                                            Bullet bullet = m_sectorMap.BulletSectorSort[bullet_index];

                                            if (bullet.isActive)
                                            {
                                                if (bullet.playerID != ship1.player.playerId)
                                                {
                                                    bullet.IntersectShip(ship1);
                                                }
                                            }
                                        }
                                    }

                                    // MISSILE CHECK
                                    missile_Start = m_sectorMap.missileIndex[dIndex].Start;

                                    if (missile_Start != -1)
                                    {
                                        missile_End = m_sectorMap.missileIndex[dIndex].End;
                                        for (int missile_index = missile_Start;
                                            missile_index <= missile_End;
                                            missile_index++)
                                        {
                                            // foreach missile in the sector
                                            Missile missile = m_sectorMap.MissileSectorSort[missile_index];

                                            if (missile.isActive)
                                            {
                                                if (missile.playerId != ship1.player.playerId)
                                                {
                                                    missile.IntersectShip(ship1);
                                                }
                                            }
                                        }
                                    }
                                }
                            } // end for

                            
                        }
                        // Moves to the next sector along k, so index stays equal to i*100 + j*10 +
                        // k for the next pass.
                        index++;
                    }
                }
            }


            // Reset before the scan, so the list holds only asteroids flagged since the last
            // completed call.
            Asteroid.gs_updateAsteroidsCount = 0;
            for (int j = 0; j < Asteroid.gs_asteroidList.Length; j++)
            {
                // The flag is cleared as the asteroid is recorded, so each flagged asteroid is
                // listed once. The array must have a slot for each asteroid, because every index j
                // may be appended.
                if (Asteroid.gs_asteroidList[j].serverDirty)
                {
                    Asteroid.gs_asteroidList[j].serverDirty = false;
                    // Each append runs under a lock on the gs_updateAsteroids array itself.
                    lock (Asteroid.gs_updateAsteroids)
                    {
                        Asteroid.gs_updateAsteroids[Asteroid.gs_updateAsteroidsCount] = j;
                        Asteroid.gs_updateAsteroidsCount++;
                    }
                }
            }
            // Advanced only after a full pass; once it passes 4, the check at the top of the next
            // call sets it back to 0.
            collisionTurn++;
        }

    }
}
