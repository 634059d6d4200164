/*
 * Drives the title screen and the lobby with key presses, starting from a fresh title screen each
 * time. The tests cover picking a controller and signing in, the credits screen, creating a
 * session as host, cycling the lobby options, switching teams, and the music moving from the title
 * to the lobby. SongField reads a private Song field of Game1 by reflection. WaitForSong runs
 * frames until MediaPlayer's queue is playing that song, or until 20 seconds have passed.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Net;
using Xunit;
using static Asteroids.Tests.GameHost;

namespace Asteroids.Tests
{
    [Collection("Game")]
    public class MenuTests
    {
        readonly GameHost host;

        public MenuTests(GameHost host)
        {
            this.host = host;
        }

        [Fact]
        public void StartKeyPicksTheFirstControllerAndSignsIn()
        {
            host.ToTitle();
            // Clearing the flag makes the next A press go through the controller pick again.
            host.Run(() => Helpers.foundPlayerController = false);
            host.Press(Keys.A);

            Assert.True(Helpers.foundPlayerController);
            Assert.Equal(PlayerIndex.One, Helpers.currentPlayerController);
            Assert.NotNull(Gamer.SignedInGamers[PlayerIndex.One]);
            // The press that picks the controller does not also act on the title menu.
            Assert.Null(Helpers.networkSession);
        }

        [Fact]
        public void CreditsOpenWithXAndCloseWithO()
        {
            host.ToTitle();
            host.Press(Keys.X);
            Assert.True(Helpers.showCredits);
            host.Press(Keys.O);
            Assert.False(Helpers.showCredits);
            Assert.Null(Helpers.networkSession);
        }

        [Fact]
        public void CreateSessionHostsTheSignedInGamerOnTeamZero()
        {
            host.ToTitle();
            host.Press(Keys.A);

            NetworkSession session = Helpers.networkSession;
            Assert.NotNull(session);
            Assert.True(session.IsHost);
            Assert.Equal(NetworkSessionState.Lobby, session.SessionState);
            Player player = Assert.IsType<Player>(session.Host.Tag);
            Assert.Equal(Gamer.SignedInGamers[PlayerIndex.One].Gamertag, player.playerName);
            Assert.Equal(0, player.team);
        }

        [Fact]
        public void LobbyOptionsCycleAndWrap()
        {
            host.ToTitle();
            host.Press(Keys.A);
            GameManager manager = Helpers.gameManager;

            host.Press(Keys.Down);                  // TotalPlayerNum
            // Right from the default of 16 wraps to 2, and Left from 2 wraps back to 16. The
            // session's MaxGamers follows each change.
            host.Press(Keys.Right);
            Assert.Equal(2, manager.maxTotalPlayers);
            Assert.Equal(2, Helpers.networkSession.MaxGamers);
            host.Press(Keys.Left);
            Assert.Equal(16, manager.maxTotalPlayers);
            Assert.Equal(16, Helpers.networkSession.MaxGamers);

            host.Press(Keys.Down);                  // FillSlotsWithAI
            // Fill-with-AI starts on, so one Right turns it off.
            host.Press(Keys.Right);
            Assert.False(manager.fillWithAI);

            host.Press(Keys.Down);                  // NumSpawns: Unlimited -> 1, and back past 1
            host.Press(Keys.Right);
            Assert.Equal(1, manager.numSpawns);
            host.Press(Keys.Left);
            // Unlimited spawns is stored as 999.
            Assert.Equal(999, manager.numSpawns);

            host.Press(Keys.Down);                  // Difficulty
            // One Left from the default difficulty gives "Low".
            host.Press(Keys.Left);
            Assert.Equal("Low", manager.difficulty);

            host.Press(Keys.Down);                  // MatchLength: 10 -> 11
            host.Press(Keys.Right);
            Assert.Equal(11, manager.maxGameTimeSetting);

            host.Press(Keys.Down);                  // MaxKills: 30 -> Unlimited -> 5
            host.Press(Keys.Right);
            host.Press(Keys.Right);
            Assert.Equal(5, manager.maxKills);

            host.Press(Keys.Down);                  // past the last row wraps to Ready
            host.Press(Keys.Right);                 // Ready -> Leave
            // Enter on Leave ends the session.
            host.Press(Keys.Enter);
            Assert.Null(Helpers.networkSession);
            Assert.Equal(16, manager.maxTotalPlayers);
        }

        [Fact]
        public void HostChangesTeamWithX()
        {
            host.ToTitle();
            host.Press(Keys.A);
            Player player = (Player)Helpers.networkSession.Host.Tag;

            // The host starts on team 0, and each X press moves them to the other team: blue
            // first, then orange.
            host.Press(Keys.X);
            Assert.Equal((int)TEAM.TEAM_BLUE, player.team);
            host.Press(Keys.X);
            Assert.Equal((int)TEAM.TEAM_ORANGE, player.team);
        }
        [Fact]
        public void LobbyFadesFromTheTitleStaticToTheLobbySong()
        {
            host.ToTitle();
            host.Frames(1);
            Song staticSong = SongField("staticSong");
            // The title screen plays the static song, and pressing A to make a lobby changes it to
            // the lobby song.
            host.Run(() => WaitForSong(staticSong));

            host.Press(Keys.A);
            Song lobbySong = SongField("lobbySong");
            host.Run(() => WaitForSong(lobbySong));
            Assert.Equal(MediaState.Playing, MediaPlayer.State);
        }

        Song SongField(string name)
        {
            return (Song)typeof(Game1).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(host.Game);
        }

        void WaitForSong(Song song)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The 20-second cap stops the loop. If the song never becomes active, Assert.Same
            // fails and shows the song that is playing instead.
            while (MediaPlayer.Queue.ActiveSong != song && watch.Elapsed < TimeSpan.FromSeconds(20))
                host.Game.RunOneFrame();
            Assert.Same(song, MediaPlayer.Queue.ActiveSong);
        }
    }
}
