/*
 * Starts whole matches through host.StartMatch and checks what the match then does. The areas are:
 * the AI roster, the asteroid field and its drawing, ship collisions against the sector map, the
 * AI state machine, bullet tracer particles, player controls, the help and score overlays, and the
 * ways a match ends. Code that reads or changes game objects directly runs inside host.Run, while
 * key presses and frames go through host.Press and host.Frames. StateOf reaches into Player's
 * private stateMachine field by reflection to read the name of the current state. Each test starts
 * its own match, and static settings that a test changes are set back where other tests would see
 * them.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Particle3DSample;
using Xunit;
using static Asteroids.Tests.GameHost;

namespace Asteroids.Tests
{
    [Collection("Game")]
    public class MatchTests
    {
        readonly GameHost host;

        public MatchTests(GameHost host)
        {
            this.host = host;
        }

        [Fact]
        public void ReadyHostStartsTheMatchWithBalancedAIRosterAndAsteroids()
        {
            host.StartMatch();

            Assert.Equal(NetworkSessionState.Playing, Helpers.networkSession.SessionState);
            Player[] ai = Helpers.aiPlayers;
            // Fifteen bots plus the local player make sixteen. The bots are split into seven
            // Deviljacks numbered from 01 and eight Hunters numbered from 00, and the names are
            // checked in roster order.
            Assert.Equal(15, ai.Length);
            Assert.Equal(new[] { "Deviljack01", "Deviljack02", "Deviljack03", "Deviljack04", "Deviljack05", "Deviljack06", "Deviljack07" },
                ai.Where(p => p.team == Team.Deviljacks).Select(p => p.playerName));
            Assert.Equal(new[] { "Hunter00", "Hunter01", "Hunter02", "Hunter03", "Hunter04", "Hunter05", "Hunter06", "Hunter07" },
                ai.Where(p => p.team == Team.Hunters).Select(p => p.playerName));
            Assert.All(ai, p => Assert.True(p.playerId > 256));

            // Exactly 200 rocks are active, and the first one has type index 7.
            Assert.Equal(200, Asteroid.gs_asteroidList.Count(a => a.isActive));
            Assert.Equal(7, Asteroid.gs_asteroidList[0].m_typeIndex);
            Assert.NotNull(Helpers.currentPlayer);
            Assert.True(Helpers.currentPlayer.ship.isActive);
        }

        [Fact]
        public void EveryEffectLoadsAndAMatchFrameDraws()
        {
            host.StartMatch();
            host.Frames(5);

            Color[] pixels = host.Run(() =>
            {
                // Loads each named effect through the content manager. Load throws if one is
                // missing or fails to compile.
                foreach (string name in new[] { "effects", "normeffects", "Models/Asteroids/InstancedModel", "healthBar", "ParticleEffect" })
                    Assert.NotNull(Helpers.Content.Load<Effect>(name));
                host.Game.RunOneFrame();
                GraphicsDevice device = host.Game.GraphicsDevice;
                // The buffer holds one Color per back-buffer pixel, so GetBackBufferData reads
                // back the whole frame that was just drawn.
                Color[] data = new Color[device.PresentationParameters.BackBufferWidth * device.PresentationParameters.BackBufferHeight];
                device.GetBackBufferData(data);
                return data;
            });

            // Lit asteroids and the HUD cover a good part of the screen.
            Assert.True(pixels.Count(c => c.R + c.G + c.B > 60) > pixels.Length / 10);

            // A destroyed rock is left out of the instanced draw.
            host.Run(() =>
            {
                Asteroid.gs_asteroidList[5].isActive = false;
                // Rebuilds the instance groups from the isActive flags, so the total across the
                // groups drops from 200 to 199.
                Asteroid.BuildWorldMatrixListSize();
                Assert.Equal(199, Asteroid.instanceGroup.Sum(group => group.Length));
            });
        }

        [Fact]
        public void ShipsThatCollideDamageEachOtherAndCountKillsAndDeaths()
        {
            host.StartMatch();
            host.Run(() =>
            {
                Player a = Helpers.aiPlayers[0];
                Player b = Helpers.aiPlayers[14];
                // Tries 50 points along x from -4000 to 3840 in steps of 160, at y 4500 and z
                // -4500. It takes the first point that is more than radius + 200 away from every
                // asteroid's centre, and First throws if none is.
                Vector3 clear = Enumerable.Range(0, 50)
                    .Select(i => new Vector3(-4000 + i * 160, 4500, -4500))
                    .First(p => Asteroid.gs_asteroidList.All(r => Vector3.Distance(r.boundSph.Center, p) > r.boundSph.Radius + 200));
                foreach (Player p in new[] { a, b })
                {
                    p.kills = 0;
                    p.deaths = 0;
                    p.ship.isActive = true;
                    // Position, bounds centre and sector index are set together, so the collision
                    // pass finds both ships in the same sector at the same spot.
                    p.ship.Position = clear;
                    p.ship.Bounds.Center = clear;
                    p.ship.lastSectorMapIndex = SectorMap.GetMySectorIndex(clear);
                    // Both ships are at 20 hitpoints. After five collision passes each ship is
                    // destroyed, and each one is counted once as killer and once as killed.
                    p.ship.hitpoints = 20;
                }
                // A ship in the first sector of the last layer (900) looks at no sector past the map.
                Ship corner = Helpers.aiPlayers[5].ship;
                corner.isActive = true;
                corner.Position = corner.Bounds.Center = new Vector3(-4500, -4500, 4500);
                corner.lastSectorMapIndex = SectorMap.GetMySectorIndex(corner.Position);
                Assert.Equal(900, corner.lastSectorMapIndex);

                for (int turn = 0; turn < 5; turn++)
                    Helpers.m_serverClass.CheckCollisions();

                Assert.False(a.ship.isActive);
                Assert.False(b.ship.isActive);
                Assert.Equal(1, a.deaths);
                Assert.Equal(1, b.deaths);
                Assert.Equal(1, a.kills);
                Assert.Equal(1, b.kills);

                // Every asteroid lies inside its sector's range of the sorted array.
                SectorMap map = Helpers.m_serverClass.m_sectorMap;
                // RoidSectorSort is the asteroids sorted by sector. roidIndex maps a sector to its
                // Start..End slice, and every position i must fall inside the slice of its own
                // asteroid's sector.
                for (int i = 0; i < map.RoidSectorSort.Length; i++)
                {
                    SectorIndex range = map.roidIndex[map.RoidSectorSort[i].lastSectorMapIndex];
                    Assert.InRange(i, range.Start, range.End);
                }
            });
        }

        static string StateOf(Player player)
        {
            // Throws if Player has no private instance field named stateMachine or no CurrentState
            // property.
            object machine = typeof(Player).GetField("stateMachine", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(player);
            return ((State<Action<GameTime>>)machine.GetType().GetProperty("CurrentState").GetValue(machine)).Name;
        }

        [Fact]
        public void AIPatrolsEvadesDiesAndRespawnsWhileSpawnsRemain()
        {
            host.StartMatch();
            host.Run(() =>
            {
                Player bot = Helpers.aiPlayers[3];
                // Far from everyone, with no target left from the first frames of the match.
                bot.ship.Position = new Vector3(4000, 4000, 4000);
                bot.ship.TargetShip = null;
                bot.ship.willCollide = false;
                // 100 s of total time and a 16 ms step. The dead and respawn checks below are
                // timed from here.
                GameTime now = new GameTime(TimeSpan.FromSeconds(100), TimeSpan.FromSeconds(0.016));

                // With nothing near and no collision ahead, the bot patrols and leads.
                bot.Update(now);
                Assert.Equal("patroling", StateOf(bot));
                Assert.True(bot.ship.isleader);

                bot.ship.willCollide = true;
                // An expected collision moves the bot to evade and takes away its lead.
                bot.Update(now);
                Assert.Equal("evade", StateOf(bot));
                Assert.False(bot.ship.isleader);
                bot.ship.willCollide = false;

                bot.ship.isActive = false;
                bot.Update(now);
                Assert.Equal("dead", StateOf(bot));
                // Three seconds after dying it is still dead.
                bot.Update(new GameTime(TimeSpan.FromSeconds(103), TimeSpan.FromSeconds(0.016)));
                Assert.Equal("dead", StateOf(bot));

                // More than five seconds later the bot respawns at a spawn point and patrols again.
                bot.Update(new GameTime(TimeSpan.FromSeconds(106), TimeSpan.FromSeconds(0.016)));
                bot.Update(new GameTime(TimeSpan.FromSeconds(106), TimeSpan.FromSeconds(0.016)));
                Assert.Equal("patroling", StateOf(bot));
                Assert.True(bot.ship.isActive);
                Assert.Equal(30f, bot.ship.hitpoints);

                // Out of spawns, the bot stays dead.
                Helpers.gameManager.numSpawns = 0;
                bot.deaths = 1;
                bot.ship.isActive = false;
                bot.Update(new GameTime(TimeSpan.FromSeconds(200), TimeSpan.FromSeconds(0.016)));
                bot.Update(new GameTime(TimeSpan.FromSeconds(206), TimeSpan.FromSeconds(0.016)));
                bot.Update(new GameTime(TimeSpan.FromSeconds(206), TimeSpan.FromSeconds(0.016)));
                Assert.Equal("dead", StateOf(bot));
                Assert.False(bot.ship.isActive);
            });
        }

        [Fact]
        public void BulletParticlesAreFlushedEarlyOrExpireWithTheSystemLifetime()
        {
            host.StartMatch();
            host.Run(() =>
            {
                // The tracer system is the one whose particle lifetime is 2.0 s.
                ParticleSystem tracers = host.Game.Components.OfType<ParticleSystem>().Single(p => p.m_lifetime == 2.0f);
                Player player = Helpers.currentPlayer;
                Bullet bullet = Bullet.bulletList[0];
                bullet.position = player.playerCamera.position + new Vector3(2000, 0, 0);
                bullet.velocity = new Vector3(800, 0, 0);
                // A 3 s step is longer than the 2 s lifetime, so this clears any particles left
                // over before the test starts counting.
                tracers.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(3)));
                Assert.Equal(0, tracers.GetDrawingParticleCount());

                // Every quad of the tracer block starts visible.
                Assert.All(ParticleSystemManager.m_bulletBlock, v => Assert.True(v.StartColor.A > 0));

                // Far from the camera a bullet gets a block of three tracer quads.
                ParticleSystemManager.AddBulletParticles(player, 0, 0);
                Assert.Equal(3, tracers.GetDrawingParticleCount());
                // Start and end are indices into a 5000-slot ring, so the span is taken modulo
                // 5000. For example, start 4999 and end 1 give (1 - 4999 + 5000) % 5000 = 2, which
                // covers three quads.
                Assert.Equal(2, (bullet.psEndIndex - bullet.psStartIndex + 5000) % 5000);
                ParticleSystemManager.FlushBulletParticles(bullet.psStartIndex, bullet.psEndIndex);
                // A zero-length update is enough to drop the flushed quads.
                tracers.Update(new GameTime(TimeSpan.Zero, TimeSpan.Zero));
                Assert.Equal(0, tracers.GetDrawingParticleCount());

                ParticleSystemManager.AddBulletParticles(player, 0, 0);
                tracers.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(1.5)));
                // 1.5 s is still inside the 2 s lifetime. The next 0.6 s brings the total to 2.1
                // s, so all three quads expire.
                Assert.Equal(3, tracers.GetDrawingParticleCount());
                tracers.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(0.6)));
                Assert.Equal(0, tracers.GetDrawingParticleCount());
            });
        }
        [Fact]
        public void PlayerFiresTargetsSelfDestructsAndRespawns()
        {
            host.StartMatch();
            Player me = Helpers.currentPlayer;

            // Space is pressed with a count of 30, and at least one active bullet must then belong
            // to the local player.
            host.Press(Keys.Space, 30);
            Assert.Contains(Bullet.bulletList, b => b.isActive && b.playerID == me.playerId);

            // C picks a target ship, which has to be on the other team.
            host.Press(Keys.C);
            Ship target = me.ship.TargetShip;
            Assert.NotNull(target);
            Assert.NotEqual(me.team, target.player.team);

            // With the target a few degrees off the nose the missile locks on and V launches it.
            host.Run(() => me.ship.PointTowardsVector3(
                target.Position + Vector3.Up * 0.05f * Vector3.Distance(me.ship.Position, target.Position), 1f));
            host.Frames(1);
            Assert.True(me.missileLock);
            host.Press(Keys.V);
            Assert.Contains(Missile.missileList, m => m.isActive && m.playerId == me.playerId && m.targetShip == target);

            // Enter switches the camera into the cockpit and back behind the ship.
            host.Press(Keys.Enter);
            Assert.Equal(Camera.CameraMode.interior, me.playerCamera.currentCameraMode);
            host.Press(Keys.Enter);
            Assert.Equal(Camera.CameraMode.chase, me.playerCamera.currentCameraMode);

            // P destroys the player's own ship and RightShift respawns it at 30 hitpoints.
            host.Press(Keys.P);
            Assert.False(me.ship.isActive);
            host.Press(Keys.RightShift);
            Assert.True(me.ship.isActive);
            Assert.Equal(30f, me.ship.hitpoints);
        }

        [Fact]
        public void HelpOverlayTogglesInvertYAndReturnsToStart()
        {
            host.StartMatch();
            // invertY is static game state, so its value is saved here and put back at the end for
            // the other tests.
            bool invertY = Helpers.invertY;

            host.Press(Keys.Escape);
            Assert.True(HelpMenu.Active);
            Assert.True(Guide.IsTrialMode);
            // While the help overlay is open, Up flips invertY and the overlay stays open.
            host.Press(Keys.Up);
            Assert.True(HelpMenu.Active);
            Assert.NotEqual(invertY, Helpers.invertY);

            // Y leaves the match: the session, the chosen controller and the current player are
            // all cleared.
            host.Press(Keys.Y);
            Assert.False(HelpMenu.Active);
            Assert.Null(Helpers.networkSession);
            Assert.False(Helpers.foundPlayerController);
            Assert.Null(Helpers.currentPlayer);
            Helpers.invertY = invertY;
        }

        [Fact]
        public void ScoreboardOpensWithBackspaceAndAnyKeyClosesIt()
        {
            host.StartMatch();

            host.Press(Keys.Back);
            Assert.True(ScoreMenu.Active);
            Assert.True(ScoreMenu.InGame);
            // Any key closes the in-game scoreboard, and the match keeps playing.
            host.Press(Keys.Space);
            Assert.False(ScoreMenu.Active);
            Assert.Equal(NetworkSessionState.Playing, Helpers.networkSession.SessionState);
        }

        [Fact]
        public void MatchEndsOnMaxKillsTimeLimitOrATeamOutOfSpawns()
        {
            // There are three ways to end a match. A bot reaches a 5-kill limit. A 1-minute limit
            // is passed by a start time 11 minutes in the past. With no spawns left, every Hunter
            // has already died once.
            Action[] endings =
            {
                () => { Helpers.gameManager.maxKills = 5; Helpers.aiPlayers[0].kills = 5; },
                () => { Helpers.gameManager.maxGameTimeSetting = 1; Helpers.gameManager.gameStarted = DateTime.Now.AddMinutes(-11); },
                () =>
                {
                    Helpers.gameManager.numSpawns = 0;
                    foreach (Player p in Helpers.aiPlayers.Where(p => p.team == Team.Hunters))
                        p.deaths = 1;
                },
            };
            foreach (Action ending in endings)
            {
                // Each ending gets a new match, and the first assert confirms the match is not
                // over before the ending is applied.
                host.StartMatch();
                host.Frames(2);
                Assert.False(Helpers.gameManager.gameOver);

                host.Run(ending);
                host.Frames(2);
                Assert.True(Helpers.gameManager.gameOver);
                // When the match ends, the scoreboard opens in its end-of-match mode, and Space
                // then leaves the session.
                Assert.True(ScoreMenu.Active);
                Assert.False(ScoreMenu.InGame);

                host.Press(Keys.Space);
                Assert.False(ScoreMenu.Active);
                Assert.Null(Helpers.networkSession);
            }
        }
    }
}
