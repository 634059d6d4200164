/*
 * Runs the title menu and the multiplayer lobby. It creates or joins a network session, tags each
 * session gamer with a Player, and edits match settings in the lobby. When everyone is ready, the
 * host creates AI players and starts the game. Most state is shared through Game1.globalHelpers:
 * the session, the current player, the AI array, input states and several flags. UpdateMenuScreen
 * hands off to CreateSession or JoinSession, which both call HookSessionEvents. HandleLobbyInput
 * then runs each lobby frame alongside DrawLobby, and RestartAtMenu tears everything down and
 * restores the default settings.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Input;
using System.IO;

namespace Asteroids
{
    /// <summary>
    /// Holds both the lobby settings and the lobby menu state. The same instance serves every
    /// session until RestartAtMenu resets it.
    /// </summary>
    public class GameManager
    {
        /// <summary>
        /// Set to "Team" by SetDefaultGameSettings and not changed anywhere in this class.
        /// </summary>
        public string gameType;
        public bool initialized;
        /// <summary>
        /// Starts at 15 but is recomputed when the host starts a match. It then holds the number of
        /// AI players created for that match, which can be zero.
        /// </summary>
        public int NumAI = 15;

        public int numTeams;
        /// <summary>
        /// Not assigned in this class.
        /// </summary>
        public Team[] Teams;
        /// <summary>
        /// Team index (0 or 1) given to the next gamer that joins. GamerJoinedEventHandler wraps it
        /// back to 0 after passing 1, so joiners alternate teams.
        /// </summary>
        public int teamIterator;

        /// <summary>
        /// Total player count the match is filled to. The lobby cycles it in steps of 2, and when
        /// the game starts, AI players make up the difference to this count.
        /// </summary>
        public int maxTotalPlayers;
        public int maxGamers;

        /// <summary>
        /// Lives per player; 999 is shown in the lobby as "Unlimited".
        /// </summary>
        public int numSpawns;

        public bool gameOver;

        /// <summary>
        /// Set to "Medium" by the defaults and not changed by the lobby controls in this class.
        /// </summary>
        public string roidDensity;
        public string difficulty;

        /// <summary>
        /// When false, AI players are still added if the host is alone in the session. See the fill
        /// rule in HandleLobbyInput.
        /// </summary>
        public bool fillWithAI = true;
        /// <summary>
        /// Decides whether DrawLobby shows the Ready button as active. It follows the local gamers'
        /// IsReady state.
        /// </summary>
        bool readyDepressed = false;
        bool leaveDepressed = false;

        /// <summary>
        /// Previous-frame input for this class's own edge detection in the lobby. It is updated
        /// only at the end of HandleLobbyInput, so early returns leave it stale for a frame.
        /// </summary>
        GamePadState lastGamePadState;
        KeyboardState lastKeyboardState;

        /// <summary>
        /// Set with DateTime.Now when the host starts the match.
        /// </summary>
        public DateTime gameStarted;
        public TimeSpan maxGameTime;
        /// <summary>
        /// Match length in minutes, cycling 1..15 plus 999 for "Unlimited". It is turned into
        /// maxGameTime at game start, so 999 becomes 999 minutes.
        /// </summary>
        public int maxGameTimeSetting;
        /// <summary>
        /// Kill limit, cycling 5..30 in steps of 5 plus 999 for "Unlimited".
        /// </summary>
        public int maxKills;
        /// <summary>
        /// Index into elements of the highlighted lobby entry. 0 is Ready, 1 is Leave, and 2 to 7
        /// are settings that only the host can reach.
        /// </summary>
        int primeIndex = 0;
        /// <summary>
        /// Reused for every settings row in DrawLobby rather than created per row.
        /// </summary>
        Vector2 drawVec = new Vector2();
        Vector2 labelVec = new Vector2();

        /// <summary>
        /// Fixed layout of eight entries. The selectionText strings are matched literally by the
        /// switches in HandleLobbyInput, so renaming one breaks its control.
        /// </summary>
        LobbyElement[] elements = new LobbyElement[8];

        /// <summary>
        /// Created on the first DrawLobby call and kept afterwards.
        /// </summary>
        RenderTarget2D lobbyRenderTarget;
        Texture2D lobbyTex;

        /// <summary>
        /// Fills elements and all settings, so initialized is true before any draw.
        /// </summary>
        public GameManager()
        {
            SetDefaultGameSettings();
        }

        /// <summary>
        /// Handles title-menu input once per frame. A and B only act on the frame the key or button
        /// goes down, checked against the global previous states. Back/Escape has no such check.
        /// With several inputs held, A wins over B, B over Back, and Back over X.
        /// </summary>
        public void UpdateMenuScreen()
        {
            // Ignores input while the game window is not active.
            if (!Game1.globalHelpers.THEGAME.IsActive)
                return;

            //if isn't signed in.
            if (Gamer.SignedInGamers.Count == 0)
            {
                // Opens the sign-in guide with one pane and not restricted to online profiles. No
                // menu action runs until someone is signed in.
                Guide.ShowSignIn(1, false);
                return;
            }

            // Edge-detected press of A (pad) or A (keyboard).
            if ((Game1.globalHelpers.IsPressed(Buttons.A, Keys.A) //creates a game.
                && !Game1.globalHelpers.lastGamePadState.IsButtonDown(Buttons.A))
                && !Game1.globalHelpers.lastKeyboardState.IsKeyDown(Keys.A))
            {
                CreateSession();
            }
            else if ((Game1.globalHelpers.IsPressed(Buttons.B, Keys.B) && //joins a game.
                !Game1.globalHelpers.lastGamePadState.IsButtonDown(Buttons.B)) &&
                !Game1.globalHelpers.lastKeyboardState.IsKeyDown(Keys.B))
            {
                JoinSession();
            }
            else if (Game1.globalHelpers.IsPressed(Buttons.Back, Keys.Escape))	//exits app.
            {
                Game1.globalHelpers.THEGAME.Exit();
            }
            else if (Game1.globalHelpers.IsPressed(Buttons.X, Keys.X) &&
                !Game1.globalHelpers.lastGamePadState.IsButtonDown(Buttons.X) && !Game1.globalHelpers.lastKeyboardState.IsKeyDown(Keys.X))
            {
                // Both flags are set together; Credits.start is a static field on Credits.
                Game1.globalHelpers.showCredits = true;
                Credits.start = true;
            }
        }
        /// <summary>
        /// Hosts a new session and becomes its first Player. Any exception thrown between the gamer
        /// lookup and HookSessionEvents leaves the method without its remaining steps; titlePlaying
        /// is still cleared afterwards.
        /// </summary>
        public void CreateSession()
        {
            Game1.globalHelpers.THEGAME.DrawText( "Initiating Session Create" );
            // Resets lastId to 256 for the new session; SessionEndedEventHandler does the same.
            Game1.globalHelpers.lastId = 256;
            try
            {
                // Get the SignedInGamer on the current controller.
                SignedInGamer gamer = Gamer.SignedInGamers[GlobalHelpers.gs_globalHelpers.currentPlayerController];

                // Shows sign-in and returns without creating a session when no gamer is found on
                // the current controller.
                if (gamer == null)
                {
                    // If there isn't one, ask for a sign in.
                    Guide.ShowSignIn(1, false);
                    return;
                }

                // Kill old session
                if (Game1.globalHelpers.networkSession != null)
                {
                    // active session
                    if (!Game1.globalHelpers.networkSession.IsDisposed)
                    {
                        // Disposes a previous session that is still live before the global
                        // reference is replaced.
                        Game1.globalHelpers.networkSession.Dispose();
                    }
                }
                // Trial mode hosts a SystemLink session, otherwise a PlayerMatch session. Any
                // exception falls back to a Local session with the same gamer limits.
                try
                {
                    // Create new session
                    if (Guide.IsTrialMode)
                    {
                        // Trial mode uses SystemLink, so this session type is picked whenever
                        // Guide.IsTrialMode is true.
                        Game1.globalHelpers.networkSession = NetworkSession.Create(NetworkSessionType.SystemLink, GameConstants.MaxLocalGamers, GameConstants.MaxTotalGamers);
                    }
                    else
                    {
                        Game1.globalHelpers.networkSession = NetworkSession.Create(NetworkSessionType.PlayerMatch, GameConstants.MaxLocalGamers, GameConstants.MaxTotalGamers);
                    }
                }
                catch //There was a problem creating the network session
                {
                    // This fallback call is outside the inner try, so a failure here reaches the
                    // outer catch.
                    Game1.globalHelpers.networkSession = NetworkSession.Create(NetworkSessionType.Local, GameConstants.MaxLocalGamers, GameConstants.MaxTotalGamers);
                }

                // This player
                Player currentPlayer = new Player();
                // Stored globally before Initilialize so other code can reach the host's Player
                // through currentPlayer.
                Game1.globalHelpers.currentPlayer = currentPlayer;

                // The session's host gamer becomes the NetworkGamer for this Player, which is then
                // stored in its Tag. GamerJoinedEventHandler later skips any gamer whose Tag is
                // already set.
                NetworkGamer host = Game1.globalHelpers.networkSession.Host;

                currentPlayer.playerName = gamer.Gamertag;
                Random r = new Random();
                // Random.Next(1) returns 0, so the host starts on team 0 and teamIterator moves on
                // to 1.
                teamIterator = r.Next(1);
                currentPlayer.team = teamIterator;
                teamIterator++;
                // Keeps teamIterator within 0..1.
                if (teamIterator > 1)
                {
                    teamIterator = 0;
                }
                currentPlayer.Initilialize(host);
                host.Tag = currentPlayer;

                // Flags that a state update should be sent; this is consumed outside this class.
                Game1.globalHelpers.UpdateStateRequested = true;
                Game1.globalHelpers.m_serverClass.Initialize();
                // Runs after the host's team was chosen, so teamIterator is drawn again as 0 or 1.
                // The first joiner's team is therefore random. It also resets every lobby setting
                // to its default.
                SetDefaultGameSettings();

                // Events are hooked only after the host gamer is tagged.
                HookSessionEvents();
            }
            catch (Exception)
            {
            }

            // Start the game.
            if (Game1.globalHelpers.titlePlaying)
            {
                // Leaves the title state whether or not the session was created.
                Game1.globalHelpers.titlePlaying = false;
            }
        }
        /// <summary>
        /// Restores every lobby setting and rebuilds all eight entries, from the constructor,
        /// CreateSession and RestartAtMenu. Building new LobbyElement objects discards any
        /// positions or texts from earlier.
        /// </summary>
        void SetDefaultGameSettings()
        {
            Random r = new Random();
            // Random.Next(0, 2) returns 0 or 1, the first team a joining gamer gets.
            teamIterator = r.Next(0, 2);

            numTeams = 2;
            maxTotalPlayers = GameConstants.MaxTotalGamers;
            // 999 stands for unlimited lives and is shown as "Unlimited".
            numSpawns = 999;
            maxKills = 30;
            gameType = "Team";
            roidDensity = "Medium";
            difficulty = "Medium";
            // maxGameTime and maxGameTimeSetting start in agreement at 10 minutes. Later, only
            // game start copies the setting into maxGameTime.
            maxGameTime = TimeSpan.FromMinutes(10);
            maxGameTimeSetting = 10;
            fillWithAI = true;
            readyDepressed = false;
            leaveDepressed = false;

            // Highlight returns to Ready.
            primeIndex = 0;
            // Rows 2 to 7 sit at x 1210 and stack down from y 600 in steps of 24.2. For example,
            // row 2 is at 600, row 3 at 624.2 and row 7 at 721.
            float ySpacing = 24.2f;
            float y = 600;
            // Loops over all eight entries and creates a fresh element for each.
            for (int i = 0; i < elements.Length; i++)
            {
                elements[i] = new LobbyElement();

                // Ready and Leave keep their default position because DrawLobby draws them as
                // sprites at fixed coordinates.
                if (i != 0 && i != 1)
                {
                    elements[i].x = 1210;
                    elements[i].y = y;
                    y += ySpacing;
                }
            }

            // These exact strings drive the switches in HandleLobbyInput.
            elements[0].selectionText = "Ready";
            elements[1].selectionText = "Leave";

            // Option texts set here are only initial values; DrawLobby rewrites them from the
            // fields every frame.
            elements[2].selectionText = "TotalPlayerNum:";
            elements[2].optionText = maxTotalPlayers.ToString();

            elements[3].selectionText = "FillSlotsWithAI:";
            elements[3].optionText = "Yes";

            elements[4].selectionText = "NumSpawns:";
            elements[4].optionText = "Unlimited";

            elements[5].selectionText = "Difficulty:";
            elements[5].optionText = "Medium";

            elements[6].selectionText = "MatchLength:";
            elements[6].optionText = maxGameTimeSetting.ToString();

            elements[7].selectionText = "MaxKills:";
            elements[7].optionText = maxKills.ToString();

            // DrawLobby draws nothing until this is true.
            initialized = true;
        }
        /// <summary>
        /// Joins the first PlayerMatch session found and tags each gamer already in it. Exceptions
        /// are written to the console with their stack trace.
        /// </summary>
        public void JoinSession()
        {
            try
            {
                // Search for sessions.
                using (AvailableNetworkSessionCollection availableSessions = NetworkSession.Find(NetworkSessionType.PlayerMatch, GameConstants.MaxLocalGamers, null))
                {
                    // With no sessions found, the method returns from inside the try, so
                    // titlePlaying stays set and the menu remains.
                    if (availableSessions.Count == 0)
                    {
                        return;
                    }

                    // Always joins index 0, so with several sessions available the first listed
                    // one is used. The using block disposes the collection after the join.
                    Game1.globalHelpers.networkSession = NetworkSession.Join(availableSessions[0]);
                    // Make sure to handle preexisting connected players.
                    foreach (NetworkGamer gamer in Game1.globalHelpers.networkSession.AllGamers)
                    {
                        ClientSideJoinSession(gamer);
                    }
                    // Events are hooked once the joined session exists and its gamers are tagged.
                    HookSessionEvents();
                    // Both flags ask for the session state after joining; they are read outside
                    // this class.
                    Game1.globalHelpers.UpdateStateRequested = true;
                    Game1.globalHelpers.RequestingStateUpdate = true;
                }
            }
            catch (Exception e)
            {
                // Only the stack trace is printed, without the exception message.
                Console.WriteLine(e.StackTrace);
            }
            // Reached after a join or a caught exception, but not after the no-sessions return.
            if (Game1.globalHelpers.titlePlaying)
            {
                Game1.globalHelpers.titlePlaying = false;
            }
        }
        /// <summary>
        /// Tags an already-present gamer with a new Player named after its gamertag. Its team is
        /// left as Player's default rather than taken from teamIterator.
        /// </summary>
        void ClientSideJoinSession(NetworkGamer gamer)
        {
            Player client = new Player();
            gamer.Tag = client;
            client.playerName = gamer.Gamertag;
            client.Initilialize(gamer);
        }
        /// <summary>
        /// The session events belong to the new session. SignedOut is a static event, so the
        /// handler is taken off before it is added, and it stays subscribed once.
        /// </summary>
        void HookSessionEvents()
        {
            Game1.globalHelpers.networkSession.GamerJoined += GamerJoinedEventHandler;
            Game1.globalHelpers.networkSession.SessionEnded += SessionEndedEventHandler;

            SignedInGamer.SignedOut -= Gamer_SignedOut;
            SignedInGamer.SignedOut += Gamer_SignedOut;
        }
        /// <summary>
        /// Runs for any sign-out once hooked, because SignedOut is static.
        /// </summary>
        private void Gamer_SignedOut(object sender, SignedOutEventArgs e)
        {
            // If the gamer on the current controller has signed out, the session, if any, is
            // disposed. Otherwise, only the sender's Player, if it has one, is re-initialized
            // with no gamer.
            if (Gamer.SignedInGamers[GlobalHelpers.gs_globalHelpers.currentPlayerController] == null)
            {
                if (Game1.globalHelpers.networkSession != null)
                    Game1.globalHelpers.networkSession.Dispose();
                return;
            }
            else
            {
                // The cast assumes the sender is a Gamer, and a non-Player Tag is ignored through
                // the as cast.
                Gamer g = (Gamer)sender;
                Player p = g.Tag as Player;
                if (p != null)
                    p.Initilialize(null);
            }
        }
        /// <summary>
        /// Creates and tags a Player only for a gamer whose Tag is still null. Gamers tagged
        /// earlier keep their Player and team.
        /// </summary>
        void GamerJoinedEventHandler(object sender, GamerJoinedEventArgs e)
        {
            Player client = new Player();
            // The new Player object is built before this check, so for an already-tagged gamer it
            // is discarded.
            if (e.Gamer.Tag == null)
            {
                e.Gamer.Tag = client;
                client.playerName = e.Gamer.Gamertag;
                // Teams alternate: with teamIterator at 1, this gamer gets team 1 and the next
                // gets team 0.
                client.team = teamIterator;
                teamIterator++;
                if (teamIterator > 1)
                {
                    teamIterator = 0;
                }
                client.Initilialize(e.Gamer);
            }
            // Both flags are raised for every join, tagged or not, so state and team lists are
            // refreshed.
            Game1.globalHelpers.UpdateStateRequested = true;
            Game1.globalHelpers.THEGAME.writeTeams = true;
        }
        /// <summary>
        /// Disposes and clears the session, drops the current player and raises gameStarting so the
        /// game returns to its starting flow.
        /// </summary>
        void SessionEndedEventHandler(object sender, NetworkSessionEndedEventArgs e)
        {
            Game1.globalHelpers.networkSession.Dispose();
            Game1.globalHelpers.networkSession = null;
            Game1.globalHelpers.currentPlayer = null;
            Game1.globalHelpers.THEGAME.gameStarting = true;
            // Restores the same lastId value that CreateSession sets.
            Game1.globalHelpers.lastId = 256;
        }
        /// <summary>
        /// Toggles IsReady for each local gamer. readyDepressed ends up matching the last local
        /// gamer handled.
        /// </summary>
        void PressedReady()
        {
            // Requires a live session; it is only called from HandleLobbyInput after the null
            // check.
            foreach (LocalNetworkGamer gamer in Game1.globalHelpers.networkSession.LocalGamers)
            {//Ready up games
                if (gamer.IsReady)
                {
                    gamer.IsReady = false;
                    readyDepressed = false;
                }
                else
                {
                    gamer.IsReady = true;
                    readyDepressed = true;
                }
            }
        }
        /// <summary>
        /// The null session left here is picked up later in the same HandleLobbyInput call, which
        /// then calls RestartAtMenu.
        /// </summary>
        void PressedLeave()
        {
            Game1.globalHelpers.networkSession.Dispose();
            Game1.globalHelpers.networkSession = null;
        }
        /// <summary>
        /// Returns the game to the menu from any state. It drops ship sound references for human
        /// and AI players, clears those AI slots, disposes the session and resets the lobby
        /// settings.
        /// </summary>
        public void RestartAtMenu()
        {
            if (Game1.globalHelpers.networkSession != null)
            {
                // Each gamer's Tag is cast directly to Player, so a Tag of another type would
                // throw here.
                for (int i = 0; i < Game1.globalHelpers.networkSession.AllGamers.Count; i++)
                {
                    // Null Tags are skipped by the check below.
                    Player tempPlayer = (Player)Game1.globalHelpers.networkSession.AllGamers[i].Tag;
                    if (tempPlayer != null)
                    {
                        if (tempPlayer.ship != null)
                        {
                            tempPlayer.ship.soundEngineInstance = null;
                            tempPlayer.ship.soundGunFireInstance = null;
                            tempPlayer.ship.soundGunSpinUpInstance = null;
                            tempPlayer.ship.soundMissileLaunchInstance = null;
                            tempPlayer.ship.soundMissileLockAlarmInstance = null;
                        }
                    }
                }
            }

            // AI players have no NetworkGamer, so they are handled separately through
            // globalHelpers.aiPlayers.
            if (Game1.globalHelpers.aiPlayers != null)
            {
                for (int i = 0; i < Game1.globalHelpers.aiPlayers.Length; i++)
                {
                    if (Game1.globalHelpers.aiPlayers[i] != null)
                    {
                        if (Game1.globalHelpers.aiPlayers[i].ship != null)
                        {
                            Game1.globalHelpers.aiPlayers[i].ship.soundEngineInstance = null;
                            Game1.globalHelpers.aiPlayers[i].ship.soundGunFireInstance = null;
                            Game1.globalHelpers.aiPlayers[i].ship.soundGunSpinUpInstance = null;
                            Game1.globalHelpers.aiPlayers[i].ship.soundMissileLaunchInstance = null;
                            Game1.globalHelpers.aiPlayers[i].ship.soundMissileLockAlarmInstance = null;
                            // Only AI entries that had a ship are emptied here.
                            Game1.globalHelpers.aiPlayers[i] = null;
                        }
                    }
                }
            }
            // Goes through globalHelpers.gameManager rather than this instance; the two are the
            // same object only if that field refers to it.
            Game1.globalHelpers.gameManager.gameOver = false;
            if (Game1.globalHelpers.networkSession != null)
            {
                // Disposes only when a session still exists; the reference is cleared either way.
                Game1.globalHelpers.networkSession.Dispose();
            }
            Game1.globalHelpers.networkSession = null;
            // The old player's ship has lost its sounds, so it must not be drawn in a later match.
            Game1.globalHelpers.currentPlayer = null;
            Game1.globalHelpers.THEGAME.gameStarting = true;
            SetDefaultGameSettings();
        }
        /// <summary>
        /// Per-frame lobby update. It handles navigation, team change, Ready/Leave, setting changes
        /// and the host's match start, then pumps the session. Every move is edge-detected against
        /// this class's previous input states.
        /// </summary>
        public void HandleLobbyInput()
        {
            // Returns before the previous-state update, so the edge detection later compares
            // against older input.
            if (Game1.globalHelpers.networkSession == null)
                return;
            int menuHigh = 0;
            // The host can move through all eight entries, while a client only reaches Ready (0)
            // and Leave (1).
            if (Game1.globalHelpers.networkSession.IsHost)
            {
                menuHigh = elements.Length - 1;
            }
            else
            {
                menuHigh = 1;
            }

            // Down on the stick (past -0.3) or the Down key. From Ready or Leave it jumps to row
            // 2, and past menuHigh it wraps to 0. For a client, menuHigh is 1, so Down from Ready
            // goes to 2, then wraps straight back to 0.
            if ((Game1.globalHelpers.currentGamePadState.ThumbSticks.Left.Y < -0.3f && 
                lastGamePadState.ThumbSticks.Left.Y > -0.3f) || 
                (Game1.globalHelpers.currentKeyboardState.IsKeyDown(Keys.Down) 
                && !lastKeyboardState.IsKeyDown(Keys.Down)))
            {
                // Ready and Leave sit side by side, so Down from either of them goes to the first
                // settings row.
                if (primeIndex == 0) { primeIndex = 2; }
                else if (primeIndex == 1) { primeIndex = 2; }
                else { primeIndex++; }
                if (primeIndex > menuHigh) { primeIndex = 0; }
            }
            else if ((Game1.globalHelpers.currentGamePadState.ThumbSticks.Left.Y > 0.3f
                && lastGamePadState.ThumbSticks.Left.Y < 0.3f) || 
                (Game1.globalHelpers.currentKeyboardState.IsKeyDown(Keys.Up) &&
                !lastKeyboardState.IsKeyDown(Keys.Up)))
            {
                // Up from row 2 goes back to Ready, skipping Leave. For a client, Up from Ready
                // goes to -1 and wraps to 1 (Leave).
                if (primeIndex == 2) { primeIndex = 0; }
                else { primeIndex--; }
                // Wraps to the last row this gamer can reach.
                if (primeIndex < 0) { primeIndex = menuHigh; }
            }

            // The keyboard uses X but the pad uses Y for the team change. The pad check uses the
            // global previous pad state, not this class's.
            if ((Game1.globalHelpers.currentKeyboardState.IsKeyDown(Keys.X) &&
                !lastKeyboardState.IsKeyDown(Keys.X)) ||
                ((Game1.globalHelpers.currentGamePadState.IsButtonDown(Buttons.Y) &&
                !Game1.globalHelpers.lastGamePadState.IsButtonDown(Buttons.Y))))
            {
                // The host flips its own team directly. A client cannot change its own team this
                // way and must send a PlayerChangeTeams packet to the host instead.
                if (Game1.globalHelpers.networkSession.IsHost)
                {
                    Player currentPlayer = Game1.globalHelpers.networkSession.Host.Tag as Player;
                    // Flips between orange and blue; any value other than orange becomes orange.
                    currentPlayer.team = (currentPlayer.team == (int)(TEAM.TEAM_ORANGE)) 
                        ? (int)(TEAM.TEAM_BLUE) 
                        : (int)(TEAM.TEAM_ORANGE);
                    Game1.globalHelpers.THEGAME.writeTeams = true;
                }
                else
                {
                    // The packet holds only the type byte. It goes reliably to the host from the
                    // first local gamer, so the host decides the team.
                    Game1.globalHelpers.packetWriter.Write((byte)Game1.PacketType.PlayerChangeTeams);
                    Game1.globalHelpers.networkSession.LocalGamers[0].SendData(Game1.globalHelpers.packetWriter,
                        SendDataOptions.Reliable, Game1.globalHelpers.networkSession.Host);
                }
            }

            // While Ready is highlighted, readyDepressed mirrors the local gamers' IsReady; with
            // several local gamers the last one decides.
            switch (elements[primeIndex].selectionText)
            {
                case "Leave":
                    break;
                // Keeps the button art in step with changes made outside this class.
                case "Ready":
                    foreach (LocalNetworkGamer gamer in Game1.globalHelpers.networkSession.LocalGamers)
                    {//Ready up games
                        if (gamer.IsReady)
                        {
                            readyDepressed = true;
                        }
                        else
                        {
                            readyDepressed = false;
                        }
                    }
                    break;
            }

            // Enter or pad A, acting only on its press frame.
            if ((Game1.globalHelpers.IsPressed(Buttons.A, Keys.Enter) &&
                !Game1.globalHelpers.lastGamePadState.IsButtonDown(Buttons.A)) &&
                !Game1.globalHelpers.lastKeyboardState.IsKeyDown(Keys.Enter))
            {
                switch (elements[primeIndex].selectionText)
                {
                    case "Ready":
                        {
                            PressedReady();
                            break;
                        }
                    case "Leave":
                        {
                            PressedLeave();
                            break;
                        }
                }

            }
            // Right on the stick (past 0.3) or the Right key steps the highlighted setting
            // forward. On Ready it moves the highlight to Leave instead.
            if (Game1.globalHelpers.currentGamePadState.ThumbSticks.Left.X > 0.3f && lastGamePadState.ThumbSticks.Left.X < 0.3f 
                || (Game1.globalHelpers.currentKeyboardState.IsKeyDown(Keys.Right) 
                && !lastKeyboardState.IsKeyDown(Keys.Right)))
            {
                switch (elements[primeIndex].selectionText)
                {
                    case "Ready":
                        {
                            // Moves from Ready to Leave, its right-hand neighbour.
                            primeIndex++;
                            break;
                        }
                    case "FillSlotsWithAI:":
                        {
                            if (fillWithAI) { fillWithAI = false; }
                            else { fillWithAI = true; }
                            Game1.globalHelpers.THEGAME.writeTeams = true;
                            break;
                        }
                    case "TotalPlayerNum:":
                        {
                            // Steps by 2 and wraps past 15 to 2. For example, 14 becomes 16 and
                            // then 2. MaxGamers is written straight away, and this branch has no
                            // host check.
                            if (maxTotalPlayers > 15)
                            {
                                maxTotalPlayers = 2;
                            }
                            else
                            {
                                maxTotalPlayers += 2;
                            }
                            // Assumes a live session; this runs before the session null check
                            // further down.
                            Game1.globalHelpers.networkSession.MaxGamers = maxTotalPlayers;
                            Game1.globalHelpers.THEGAME.writeTeams = true;
                            break;
                        }
                    case "NumSpawns:":
                        {
                            // Forward cycle is 999 ("Unlimited"), 1, 2, …, 10, then 999 again.
                            if (numSpawns == 10) { numSpawns = 999; }
                            else if (numSpawns == 999) { numSpawns = 1; }
                            else { numSpawns++; }
                            Game1.globalHelpers.THEGAME.writeTeams = true;
                            break;
                        }
                    case "Difficulty:":
                        {
                            switch (difficulty)
                            {
                                case "Low":
                                    {
                                        difficulty = "Medium";
                                        break;
                                    }
                                case "Medium":
                                    {
                                        difficulty = "High";
                                        break;
                                    }
                                case "High":
                                    {
                                        difficulty = "Low";
                                        break;
                                    }
                            }
                            Game1.globalHelpers.THEGAME.writeTeams = true;
                            break;
                        }
                    case "MatchLength:":
                        {
                            // Forward cycle is 1..15, then 999 ("Unlimited"), then 1.
                            if (maxGameTimeSetting == 15) { maxGameTimeSetting = 999; }
                            else if (maxGameTimeSetting == 999) { maxGameTimeSetting = 1; }
                            else { maxGameTimeSetting++; }
                            Game1.globalHelpers.THEGAME.writeTeams = true;
                            break;
                        }
                    case "MaxKills:":
                        {
                            // Forward cycle is 5, 10, …, 30, then 999 ("Unlimited"), then 5.
                            if (maxKills == 30)
                            {
                                maxKills = 999;
                            }
                            else if (maxKills == 999)
                            {
                                maxKills = 5;
                            }
                            else { maxKills += 5; }
                            Game1.globalHelpers.THEGAME.writeTeams = true;
                            break;
                        }
                }
            }
            else if (Game1.globalHelpers.currentGamePadState.ThumbSticks.Left.X < -0.3f && lastGamePadState.ThumbSticks.Left.X > -0.3f
                || (Game1.globalHelpers.currentKeyboardState.IsKeyDown(Keys.Left) 
                && !lastKeyboardState.IsKeyDown(Keys.Left)))
            {
                switch (elements[primeIndex].selectionText)
                {
                    case "Ready":
                        {
                            //READY
                            break;
                        }
                    case "Leave":
                        {
                            //LEAVE
                            primeIndex--;
                            break;
                        }
                    case "TotalPlayerNum:":
                        {
                            // Steps back by 2 and wraps below 3 to GameConstants.MaxTotalGamers.
                            if (maxTotalPlayers < 3)
                            {
                                maxTotalPlayers = GameConstants.MaxTotalGamers;
                            }
                            else
                            {
                                maxTotalPlayers -= 2;
                            }
                            Game1.globalHelpers.THEGAME.writeTeams = true;
                            break;
                        }
                    case "NumSpawns:":
                        {
                            // Backward cycle is 999, 10, 9, …, 1, then 999 again, the reverse of
                            // the right-hand cycle.
                            if (numSpawns == 999) { numSpawns = 10; }
                            else if (numSpawns == 1) { numSpawns = 999; }
                            else { numSpawns--; }
                            Game1.globalHelpers.THEGAME.writeTeams = true;
                            break;
                        }
                    case "FillSlotsWithAI:":
                        {
                            if (fillWithAI) { fillWithAI = false; }
                            else { fillWithAI = true; }
                            Game1.globalHelpers.THEGAME.writeTeams = true;
                            break;
                        }
                    case "Difficulty:":
                        {
                            switch (difficulty)
                            {
                                case "Low":
                                    {
                                        difficulty = "High";
                                        break;
                                    }
                                case "Medium":
                                    {
                                        difficulty = "Low";
                                        break;
                                    }
                                case "High":
                                    {
                                        difficulty = "Medium";
                                        break;
                                    }
                            }
                            Game1.globalHelpers.THEGAME.writeTeams = true;
                            break;
                        }
                    case "MatchLength:":
                        {
                            // Backward cycle is 1, 999, 15, 14, and so on.
                            if (maxGameTimeSetting == 1) { maxGameTimeSetting = 999; }
                            else if (maxGameTimeSetting == 999) { maxGameTimeSetting = 15; }
                            else { maxGameTimeSetting--; }
                            Game1.globalHelpers.THEGAME.writeTeams = true;
                            break;
                        }
                    case "MaxKills:":
                        {
                            // Backward cycle is 5, 999, 30, 25, and so on.
                            if (maxKills == 5)
                            {
                                maxKills = 999;
                            }
                            else if (maxKills == 999)
                            {
                                maxKills = 30;
                            }
                            else { maxKills -= 5; }
                            Game1.globalHelpers.THEGAME.writeTeams = true;
                            break;
                        }
                }
                // After a left input the host writes MaxGamers (a right input on TotalPlayerNum
                // writes it above); only the host may set it.
                if (Game1.globalHelpers.networkSession == null)
                {
                    return;
                }
                if (Game1.globalHelpers.networkSession.IsHost)
                    Game1.globalHelpers.networkSession.MaxGamers = maxTotalPlayers;
            }

            // A session cleared by PressedLeave, or disposed elsewhere, sends the game back to the
            // menu. The method returns before pumping the session or storing the previous input.
            if (Game1.globalHelpers.networkSession == null || Game1.globalHelpers.networkSession.IsDisposed)
            {
                RestartAtMenu();
                return;
            }
            // Only the host starts the match, and only once every gamer is ready.
            if (Game1.globalHelpers.networkSession.IsHost && Game1.globalHelpers.networkSession.IsEveryoneReady)
            {
                Game1.globalHelpers.currentPlayer = null;
                Explosion.resetExplosionList();
                // The MatchLength setting becomes the time limit here, so a 999 setting means 999
                // minutes.
                maxGameTime = TimeSpan.FromMinutes(maxGameTimeSetting);
                gameStarted = DateTime.Now;
                NumAI = 0;
                int numOfPlayers = Game1.globalHelpers.networkSession.AllGamers.Count;
                // AI fills the gap when fillWithAI is on or the host is alone. For example, 3
                // gamers with maxTotalPlayers 8 give 5 AI players. With 8 or more gamers, NumAI
                // stays 0.
                if ((numOfPlayers) < maxTotalPlayers)
                {
                    if (fillWithAI || (numOfPlayers) == 1)
                    {
                        NumAI = maxTotalPlayers - numOfPlayers;
                    }
                }
                // Replaces any earlier AI array with one sized to this match.
                Game1.globalHelpers.aiPlayers = new Player[NumAI];

                //not let the bots always be on their own team
                int devilJackCount = 0;
                int hunterCount = 0;

                // Integer half of the total, for example 8 gives 4 and 7 gives 3. Orange is filled
                // up to this size first, and the rest of the AI goes to blue.
                int teamSize = maxTotalPlayers / 2;
                foreach (Gamer g in Game1.globalHelpers.networkSession.AllGamers)
                {
                    Player p = g.Tag as Player;
                    if (p.team == (int)(TEAM.TEAM_ORANGE))
                    {
                        devilJackCount++;
                    }
                    else
                    {
                        hunterCount++;
                    }
                }

                // For example, 2 orange and 1 blue humans with teamSize 4 and 5 AI give 2 orange
                // AI, then 3 blue AI, so the teams are 4 and 4.
                for (int i = 0; i < NumAI; i++)
                {
                    if (devilJackCount < teamSize)
                    {
                        Player p = new Player();
                        p.Initilialize(null);
                        p.team = (int)(TEAM.TEAM_ORANGE);
                        // Each AI name ends with the current count on its team, so numbering
                        // continues on from the human players on that team.
                        if (devilJackCount > 10)
                        {
                            p.playerName = "Deviljack" + devilJackCount;
                        }
                        else
                        {
                            p.playerName = "Deviljack0" + devilJackCount;
                        }
                        Game1.globalHelpers.aiPlayers[i] = p;
                        Game1.globalHelpers.aiPlayers[i].MakeAI();
                        devilJackCount++;
                    }
                    else
                    {
                        Player p = new Player();
                        p.Initilialize(null);
                        p.team = (int)(TEAM.TEAM_BLUE);
                        Game1.globalHelpers.aiPlayers[i] = p;
                        if (hunterCount > 10)
                        {
                            p.playerName = "Hunter" + hunterCount;
                        }
                        else
                        {
                            p.playerName = "Hunter0" + hunterCount;
                        }
                        Game1.globalHelpers.aiPlayers[i] = p;
                        Game1.globalHelpers.aiPlayers[i].MakeAI();
                        hunterCount++;
                    }
                }
                Game1.globalHelpers.networkSession.StartGame();
            }
            // Pumps the session every lobby frame so events and data are processed.
            Game1.globalHelpers.networkSession.Update();
            // Stored last, so the next frame's edge checks compare against this frame.
            lastGamePadState = Game1.globalHelpers.currentGamePadState;
            lastKeyboardState = Game1.globalHelpers.currentKeyboardState;
        }

        /// <summary>
        /// Draws the lobby when initialized, first into the 1920×1080 target and then to the
        /// screen. It expects networkSession to be non-null, because it lists every gamer in the
        /// session.
        /// </summary>
        public void DrawLobby(SpriteBatch spriteBatch, GraphicsDevice graphicsDevice, SpriteFont font)
        {
            // Nothing is drawn before SetDefaultGameSettings has run.
            if (!initialized)
                return;
            // The lobby is drawn at 1920×1080 into a render target, which is then stretched over
            // the viewport so the fixed pixel positions work at any resolution. The render target
            // is made once and reused on every call.
            if (lobbyRenderTarget == null)
                lobbyRenderTarget = new RenderTarget2D(graphicsDevice, 1920, 1080);
            RenderTarget2D renderTarget = lobbyRenderTarget;
            graphicsDevice.SetRenderTarget(renderTarget);
            graphicsDevice.Clear(Color.CornflowerBlue);

            spriteBatch.Begin();
            //draw lobby_base_sans_text
            spriteBatch.Draw(Game1.globalHelpers.gameLobbyBase, Vector2.Zero, Color.White);
            // Ready and Leave are drawn as sprites at fixed points in 1920×1080 space.
            int readyX = 1228;
            int leaveX = 1375;
            int readyLeaveY = 900;
            // Each button has four images, picked by whether it is highlighted and whether it is
            // active.
            if (primeIndex == 0)
            {
                if (readyDepressed)
                {
                    spriteBatch.Draw(Game1.globalHelpers.readyActiveSelected, new Vector2(readyX, readyLeaveY), Color.White);
                }
                else
                {
                    spriteBatch.Draw(Game1.globalHelpers.readyInactiveSelected, new Vector2(readyX, readyLeaveY), Color.White);
                }
            }
            else
            {
                if (readyDepressed)
                {
                    spriteBatch.Draw(Game1.globalHelpers.readyActiveUnselected, new Vector2(readyX, readyLeaveY), Color.White);
                }
                else
                {
                    spriteBatch.Draw(Game1.globalHelpers.readyInactiveUnselected, new Vector2(readyX, readyLeaveY), Color.White);
                }
            }
            if (primeIndex == 1)
            {
                if (leaveDepressed)
                {
                    spriteBatch.Draw(Game1.globalHelpers.leaveActiveSelected, new Vector2(leaveX, readyLeaveY), Color.White);
                }
                else
                {
                    spriteBatch.Draw(Game1.globalHelpers.leaveInactiveSelected, new Vector2(leaveX, readyLeaveY), Color.White);
                }
            }
            else
            {
                if (leaveDepressed)
                {
                    spriteBatch.Draw(Game1.globalHelpers.leaveActiveUnselected, new Vector2(leaveX, readyLeaveY), Color.White);
                }
                else
                {
                    spriteBatch.Draw(Game1.globalHelpers.leaveInactiveUnselected, new Vector2(leaveX, readyLeaveY), Color.White);
                }
            }
            //update lobby labels
            elements[2].optionText = maxTotalPlayers.ToString();
            // Each label is rebuilt from its field every frame; the value 999 is shown as
            // "Unlimited".
            if (fillWithAI) { elements[3].optionText = "Yes"; }
            else { elements[3].optionText = "No"; }
            if (numSpawns == 999) { elements[4].optionText = "Unlimited"; }
            else { elements[4].optionText = numSpawns.ToString(); }
            elements[5].optionText = difficulty;
            if (maxGameTimeSetting == 999) { elements[6].optionText = "Unlimited"; }
            else { elements[6].optionText = maxGameTimeSetting.ToString(); }
            if (maxKills == 999) { elements[7].optionText = "Unlimited"; }
            else { elements[7].optionText = maxKills.ToString(); }

            // Starts at index 2, because Ready and Leave were drawn as sprites above.
            for (int i = 2; i < elements.Length; i++)
            {
                LobbyElement el = elements[i];

                drawVec.X = el.x;
                drawVec.Y = el.y;
                // Each label is drawn 200 pixels left of its value; at x 1210 that puts labels at
                // 1010.
                labelVec.X = el.x - 200;
                labelVec.Y = el.y;

                if (i != 0 && i != 1)
                {
                    spriteBatch.DrawString(Game1.globalHelpers.gameFont, el.selectionText, labelVec, Color.Gray);
                }
                // The highlighted setting's value is drawn in the bold font.
                if (i == primeIndex)
                {
                    spriteBatch.DrawString(Game1.globalHelpers.gameFontBold, el.optionText, drawVec, Color.White);
                }
                else
                {
                    spriteBatch.DrawString(Game1.globalHelpers.gameFont, el.optionText, drawVec, Color.White);
                }
            }
            // Separate running y positions for the two team columns, each stepping down 25 pixels
            // per listed player.
            int startHeight1 = 325;
            int startHeight2 = 325;
            int inc = 25;

            spriteBatch.DrawString(Game1.globalHelpers.gameFontBig, "DevilJacks", new Vector2(425, 280), Color.Gray);
            spriteBatch.DrawString(Game1.globalHelpers.gameFontBig, "Hunters", new Vector2(1028, 280), Color.Gray);
            spriteBatch.DrawString(Game1.globalHelpers.gameFont, "Y: Change Teams", new Vector2(426, 600), Color.Gray);

            // Gamers without a Player Tag are skipped.
            foreach (NetworkGamer g in Game1.globalHelpers.networkSession.AllGamers)
            {
                Player p = g.Tag as Player;
                if (p != null)
                {
                    string name = p.playerName;

                    int x;
                    int y;
                    // Orange players go in the left column at x 425, and everyone else in the
                    // right column at x 1028.
                    if (p.team == (int)(TEAM.TEAM_ORANGE))
                    {
                        x = 425;
                        y = startHeight1;
                    }
                    else
                    {
                        x = 1028;
                        y = startHeight2;
                    }
                    // Ready gamers are shown in bold.
                    if (g.IsReady)
                    {
                        spriteBatch.DrawString(Game1.globalHelpers.gameFontBold, name, new Vector2(x, y), Color.White);
                    }
                    else
                    {
                        spriteBatch.DrawString(Game1.globalHelpers.gameFont, name, new Vector2(x, y), Color.White);
                    }
                    // Only the column this player was drawn in moves down.
                    if (p.team == (int)(TEAM.TEAM_ORANGE))
                    {
                        startHeight1 += inc;
                    }
                    else
                    {
                        startHeight2 += inc;
                    }
                }
            }
            // The target must be unset before its contents can be drawn as a texture.
            spriteBatch.End();
            graphicsDevice.SetRenderTarget(null);
            // The render target is also a texture, so it is drawn directly.
            lobbyTex = renderTarget;
            graphicsDevice.Clear(Color.CornflowerBlue);
            spriteBatch.Begin();
            // Stretches the 1920×1080 image over the whole viewport; a viewport with another
            // aspect ratio distorts it.
            spriteBatch.Draw(lobbyTex, graphicsDevice.Viewport.Bounds, Color.White);
            spriteBatch.End();
        }
    }
}
