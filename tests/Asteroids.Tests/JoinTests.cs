/*
 * Checks how the game joins a networked match that the test itself hosts and how the two sides
 * trade packets. Each test first points the network layer at a free loopback port through
 * environment variables. The paid test creates a PlayerMatch host session, makes the game join it
 * with B, and then sends raw packets from the host. Exchange is the step between sends: it waits
 * briefly, updates the host session and runs one game frame. Trial mode is switched off only for
 * the paid test, and the finally block turns it back on and disposes the host session.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Xunit;
using static Asteroids.Tests.GameHost;

namespace Asteroids.Tests
{
    /// <summary>
    /// Tests in the shared "Game" collection run one at a time, and each gets the GameHost through
    /// its constructor.
    /// </summary>
    [Collection("Game")]
    public class JoinTests
    {
        readonly GameHost host;

        public JoinTests(GameHost host)
        {
            this.host = host;
        }

        static void UsePortOnLoopback()
        {
            // Binding to port 0 makes the OS pick a free port. The listener is stopped right after
            // reading the port so that the port is free again for the session.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Environment variables are process-wide, so every session created later in the test
            // sees this address and port.
            Environment.SetEnvironmentVariable("ASTEROIDS_NET_ADDRESS", "127.0.0.1");
            Environment.SetEnvironmentVariable("ASTEROIDS_NET_PORT", port.ToString());
        }

        /// <summary>Lets the other machine's data arrive, then runs the host and the game once.</summary>
        void Exchange(NetworkSession hostSession)
        {
            System.Threading.Thread.Sleep(100);
            // The host session is updated before the game frame, so anything the host receives or
            // sends is handled before the game's own frame runs.
            host.Run(() => hostSession.Update());
            host.Frames(1);
        }

        [Fact]
        public void PaidGameJoinsAPlayerMatchAndFollowsTheHost()
        {
            // This must run before NetworkSession.Create below, so the host and the game meet on
            // the same port.
            UsePortOnLoopback();
            host.ToTitle();
            // Finding a PlayerMatch needs a paid game, as the trial test below shows. The finally
            // block sets trial mode back on.
            Guide.SimulateTrialMode = false;
            NetworkSession hostSession = null;
            try
            {
                // The test's own host session: one local gamer and up to 16 in all.
                hostSession = host.Run(() => NetworkSession.Create(NetworkSessionType.PlayerMatch, 1, 16));
                LocalNetworkGamer hostGamer = hostSession.LocalGamers[0];

                host.Press(Keys.B);
                NetworkSession session = Helpers.networkSession;
                Assert.NotNull(session);
                Assert.False(session.IsHost);
                Assert.IsType<Player>(session.Host.Tag);
                LocalNetworkGamer me = session.LocalGamers[0];
                Player mine = Assert.IsType<Player>(me.Tag);

                // The handler is attached before Exchange, because GamerJoined is raised inside
                // hostSession.Update.
                NetworkGamer joined = null;
                hostSession.GamerJoined += (sender, e) => joined = e.Gamer;
                Exchange(hostSession);
                Assert.Equal(me.Id, joined.Id);

                // Left on the game's lobby leaves the session's limit, which only the host sets.
                host.Press(Keys.Left);

                // The game's team change reaches the host as a PlayerChangeTeams packet.
                host.Press(Keys.X);
                Exchange(hostSession);
                // The first byte of the packet that arrives is the packet type, and the sender is
                // the game's gamer.
                Assert.True(hostGamer.IsDataAvailable);
                NetworkGamer sender;
                PacketReader reader = new PacketReader();
                hostGamer.ReceiveData(reader, out sender);
                Assert.Equal(me.Id, sender.Id);
                Assert.Equal((byte)Game1.PacketType.PlayerChangeTeams, reader.ReadByte());

                // The host's game state and score packets change the game's settings and scores.
                PacketWriter writer = new PacketWriter();
                // Both packets go out in one SendData call and are read in order. GameState
                // carries the values asserted below: time 5, spawns 3, difficulty "High",
                // fill-with-AI false, kills 15, players 8. A further false is written between
                // spawns and difficulty.
                writer.Write((byte)Game1.PacketType.GameState);
                writer.Write(5);
                writer.Write(3);
                writer.Write(false);
                writer.Write("High");
                writer.Write(false);
                writer.Write(15);
                writer.Write(8);
                // PlayerFullUpdate carries id, team byte, deaths, kills, name and a double. The
                // asserts show the order: team 1, then deaths 2, then kills 4.
                writer.Write((byte)Game1.PacketType.PlayerFullUpdate);
                writer.Write((int)me.Id);
                writer.Write((byte)1);
                writer.Write(2);
                writer.Write(4);
                writer.Write(mine.playerName);
                writer.Write(10.0);
                hostGamer.SendData(writer, SendDataOptions.InOrder);
                Exchange(hostSession);
                host.Frames(1);
                GameManager manager = Helpers.gameManager;
                Assert.Equal(new object[] { 5, 3, "High", false, 15, 8 },
                    new object[] { manager.maxGameTimeSetting, manager.numSpawns, manager.difficulty, manager.fillWithAI, manager.maxKills, manager.maxTotalPlayers });
                Assert.Equal(1, mine.team);
                Assert.Equal(4, mine.kills);
                Assert.Equal(2, mine.deaths);

                // The match starts on the game before the host's first match packets are read.
                host.Run(() => hostSession.StartGame());
                // A Player packet: id, position, rotation, speed, ship active.
                Action<int, Microsoft.Xna.Framework.Vector3> writePlayer = (id, position) =>
                {
                    writer.Write((byte)Game1.PacketType.Player);
                    writer.Write(id);
                    writer.Write(position);
                    writer.Write(Microsoft.Xna.Framework.Quaternion.Identity);
                    writer.Write(50.0);
                    writer.Write(true);
                };
                writePlayer(hostGamer.Id, new Microsoft.Xna.Framework.Vector3(10, 20, 30));
                hostGamer.SendData(writer, SendDataOptions.InOrder);
                Exchange(hostSession);
                host.Frames(2);
                Assert.Equal(NetworkSessionState.Playing, session.SessionState);
                Assert.Same(mine, Helpers.currentPlayer);
                Ship hostShip = ((Player)session.Host.Tag).ship;
                // The host ship's ServerPosition only has to be within 10 units of (10, 20, 30),
                // not equal to it.
                Assert.InRange(Microsoft.Xna.Framework.Vector3.Distance(new Microsoft.Xna.Framework.Vector3(10, 20, 30), hostShip.ServerPosition), 0, 10);

                // Two updates for one AI player make one player under the host's id.
                writePlayer(300, new Microsoft.Xna.Framework.Vector3(1, 2, 3));
                writePlayer(300, new Microsoft.Xna.Framework.Vector3(1, 2, 3));
                hostGamer.SendData(writer, SendDataOptions.InOrder);
                Exchange(hostSession);
                // Assert.Single with a predicate also fails if any other non-null AI slot exists.
                Assert.Equal(300, Assert.Single(Helpers.aiPlayers, p => p != null).playerId);

                // The host ending its session returns the game to the title menu.
                host.Run(() => hostSession.Dispose());
                // Gives the game time to see that the host has gone before its frames run.
                System.Threading.Thread.Sleep(100);
                host.Frames(2);
                Assert.Null(Helpers.networkSession);
                Assert.True(Helpers.foundPlayerController);
            }
            finally
            {
                Guide.SimulateTrialMode = true;
                // Also covers an early failed assert, so the host session is never left open for
                // the next test.
                if (hostSession != null)
                    host.Run(() => hostSession.Dispose());
            }
        }

        [Fact]
        public void InTrialTheHostOffersSystemLinkWhichTheGamesJoinDoesNotFind()
        {
            UsePortOnLoopback();
            host.ToTitle();
            host.Press(Keys.A);
            Assert.True(Guide.IsTrialMode);
            // In trial mode, creating a session with A hosts a SystemLink game. A search finds
            // that one and no PlayerMatch.
            Assert.Empty(host.Run(() => NetworkSession.Find(NetworkSessionType.PlayerMatch, 1, null)));
            Assert.Single(host.Run(() => NetworkSession.Find(NetworkSessionType.SystemLink, 1, null)));
        }
    }
}
