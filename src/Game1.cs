/*
 * Runs a networked 3D space shooter on the XNA game loop. Update reads input and then drives one
 * of these: the credits, the title menu, the score screen, the lobby or a live match. Draw renders
 * the matching screen and cross-fades the music. In a match the host runs AI ships, collisions and
 * end-of-game rules in UpdateServer, appends typed records headed by a PacketType byte to the
 * shared globalHelpers.packetWriter, and sends them to every gamer. Clients send their own ship,
 * shots and target in a ClientUpdate record, and decode the host's records in
 * ClientReadGameStateFromServer. Most state lives in the static GlobalHelpers instance, and
 * LoadContent must fill the textures, fonts, effects and render targets before the first Draw uses
 * them.
 */
using System;
using System.Linq;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Net;
using System.IO;
using Asteroids.SkySphere;

namespace Asteroids
{
    /// <summary>
    /// Holds the per-frame state that GlobalHelpers does not: loaded songs and HUD textures, the
    /// minimap layout rectangles, render targets that are redrawn every match frame, and the flags
    /// that tell the host when to broadcast game state or team changes.
    /// </summary>
    public class Game1 : Microsoft.Xna.Framework.Game
    {
        /// <summary>
        /// Base margin in unscaled minimap units. LoadContent multiplies it by miniMapScale, and
        /// four of it (120 units) sets how far the two minimaps sit from the bottom and right
        /// screen edges.
        /// </summary>
        const int minimapOffset = 30;
        public static GlobalHelpers globalHelpers;
        SpriteBatch spriteBatch;
        public Viewport mainViewport;
        Song lobbySong;
        Song battleSong0;
        Song battleSong1;
        Song battleSong2;
        Song battleSong3;
        Song battleSong4;
        Song battleSong5;
        Song staticSong;
        Song currentSong;
        /// <summary>
        /// Game-time second at which the current music timing began; zero means it is not yet set.
        /// FadeMusicIn and MusicAlmostDone both compare against it to wait half a second before
        /// starting or judging a song.
        /// </summary>
        double musicStart;
        /// <summary>
        /// Restarted at the top of Update and stopped at its normal end, so it holds that frame's
        /// update time. gs_swminMap is reset and stopped the same way inside each minimap pass.
        /// </summary>
        static Stopwatch gs_upSW = new Stopwatch();
        static Stopwatch gs_swminMap = new Stopwatch();
        Color MinimapBGCol = new Color(150, 150, 150, 150);
        /// <summary>
        /// Screen rectangles for the two minimaps. LoadContent replaces the sizes and positions
        /// given here with values scaled to the viewport height.
        /// </summary>
        Rectangle MinimapBGRect = new Rectangle(minimapOffset, minimapOffset, 110, 110);
        Rectangle MinimapBGBRect = new Rectangle(140, minimapOffset, 110, 110);
        /// <summary>
        /// One 15×15 destination rectangle reused for every radar blip. Each blip overwrites X and
        /// Y just before drawing, and both minimap passes put it back at (200, 200) when they
        /// finish.
        /// </summary>
        Rectangle NextMinimapItem = new Rectangle(0, 0, 15, 15);
        Texture2D MinimapTex;
        Texture2D MinimapBGTex;
        Vector2 miniMapItemOrigin;
        float miniMapScale;
        /// <summary>
        /// True until the first match frame that has a bound Player. That frame sets currentPlayer
        /// and, on the host, places the ships and requests a GameState broadcast.
        /// </summary>
        public bool gameStarting = true;
        /// <summary>
        /// Host-side request flags. writeState makes UpdateServer append a GameState record on its
        /// next run. writeTeams makes the lobby branch of Update broadcast GameState plus one
        /// PlayerFullUpdate per gamer after a team change. Each flag is cleared once it has been
        /// written.
        /// </summary>
        public bool writeState = false;
        public bool writeTeams = false;

        Texture2D minimapGlass;
        Texture2D radarScreen;
        Texture2D radarBlip;
        Texture2D fMinimapTex;
        Texture2D bMinimapTex;

        /// <summary>
        /// Four title images; DrawMenu chooses one of them at random every frame.
        /// </summary>
        public Texture2D[] titleScreens = new Texture2D[4];

        /// <summary>
        /// Seconds component of TotalGameTime at the last PlayerFullUpdate broadcast. UpdateServer
        /// compares it with the current value, so full player records go out once each time that
        /// component changes.
        /// </summary>
        long lastSecondUpdate = 0;
        long lastUpdateSent = 0;

        Model arrowModel;
        Texture2D circleTex;
        public Texture2D boxTex;
        public Texture2D greenBoxTex;
        Texture2D redBoxTex;
        public Texture2D targetRetRed;
        public Texture2D targetRetRedGlow;
        public Texture2D targetBoxPrime;
        public Texture2D targetRetWhite;
        public Texture2D targetRetWhiteGlow;
        public Texture2D targetBoxTex;
        public Texture2D targetBoxTexGlow;
        /// <summary>
        /// Index into titleScreens, recomputed on every DrawMenu call.
        /// </summary>
        int titleIndex = 0;

        /// <summary>
        /// Offscreen targets that DrawGame fills every match frame. The four 100×100 ones hold
        /// pulsing box images that are then assigned to the marker texture fields. The two 400×400
        /// ones hold the minimap images.
        /// </summary>
        RenderTarget2D greentarget;
        RenderTarget2D redtarget;
        RenderTarget2D FminimapTarget;
        RenderTarget2D BminimapTarget;
        RenderTarget2D redtargetPrime;
        RenderTarget2D redtargetLock;

        /// <summary>
        /// Cycles 0, 1, 2 across host frames and chooses which third of the players gets a Player
        /// position record this frame.
        /// </summary>
        int updateCounter = 0;

        public static GamerServicesComponent GamerServices { get; private set; }

        /// <summary>
        /// Tag byte written before every record in a packet. Readers switch on it to know which
        /// fields follow. Each tag's field order must match on the writing and reading sides, or
        /// every later record in the same packet is read from the wrong offset.
        /// </summary>
        public enum PacketType : int
        {
            Player = 0,
            RoidFull = 1,
            RoidUpdates = 2,
            BulletFull = 3,
            BulletUpdates = 4,
            MissileUpdates = 5,
            Explosion = 6,
            GameState = 7,
            PlayerFullUpdate = 8,
            PlayerChangeTeams = 9,
            ClientUpdate = 10,
        }

        /// <summary>
        /// Sets up the graphics device manager for a 1280×720 back buffer with vertical sync, and
        /// subscribes to invite acceptance before any session exists.
        /// </summary>
        public Game1()
        {
            NetworkSession.InviteAccepted += NetworkSession_InviteAccepted;
            globalHelpers = new GlobalHelpers(this);
            globalHelpers.graphics = new GraphicsDeviceManager(this);
            globalHelpers.graphics.SynchronizeWithVerticalRetrace = true;
            globalHelpers.graphics.PreferredBackBufferHeight = 720;
            globalHelpers.graphics.PreferredBackBufferWidth = 1280;
            // With fixed time step off, Update and Draw run once per frame, so the delta handed to
            // the simulation varies with frame time. The target of 333,333 ticks of 100 ns is
            // about 33.3 ms.
            this.IsFixedTimeStep = false;
            this.TargetElapsedTime = TimeSpan.FromTicks(333333L);
            // 1280 / 720 gives an aspect ratio of about 1.778.
            globalHelpers.aspectRatio = (float)globalHelpers.graphics.PreferredBackBufferWidth / (float)globalHelpers.graphics.PreferredBackBufferHeight;
            Content.RootDirectory = "Content";
            // Gamer services must be running before the networking and invite calls in this class
            // can be used, so the component is added while the game is built.
            Components.Add(new GamerServicesComponent(this));
            Particle3DSample.ParticleSystemManager.Initialize(this, Content);
        }

        /// <summary>
        /// If the accepted invite is for the session already joined, the invited gamer is added as
        /// a local gamer, and only while that session is still in the lobby. An invite to any other
        /// session drops the current one and joins the invited session, allowing up to
        /// GameConstants.MaxLocalGamers local gamers.
        /// </summary>
        private void NetworkSession_InviteAccepted(object sender, InviteAcceptedEventArgs e)
        {
            if (e.IsCurrentSession)
            {
                if (globalHelpers.networkSession != null &&
                    globalHelpers.networkSession.SessionState == NetworkSessionState.Lobby)
                {
                    globalHelpers.networkSession.AddLocalGamer(e.Gamer);
                }
            }
            else
            {
                if (globalHelpers.networkSession != null)
                {
                    // The old session is disposed and its reference cleared before the join call
                    // replaces it.
                    globalHelpers.networkSession.Dispose();
                    globalHelpers.networkSession = null;
                }
                globalHelpers.networkSession = NetworkSession.JoinInvited(GameConstants.MaxLocalGamers);
            }
        }

        /// <summary>
        /// The base class initialises first. Then another GamerServicesComponent is created,
        /// published through the static GamerServices property and added to Components.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();
            GamerServices = new GamerServicesComponent(this);
            Components.Add(GamerServices);
        }

        /// <summary>
        /// Runs a game of type T. With a debugger attached, any exception escapes to the debugger.
        /// Otherwise an exception from construction or the run loop is shown by an ExceptionGame,
        /// and the failed instance is disposed afterwards in the finally block.
        /// </summary>
        public static void Run<T>()where T:Microsoft.Xna.Framework.Game, new()
        {
            if (Debugger.IsAttached)
            {
                using (var game = new T())
                    game.Run();
            }
            else
            {
                // The failed game is disposed only after the error game has run: disposing it first shuts
                // SDL down and leaves its GL context for the error game's run loop to delete, which crashes.
                T first = null;
                try
                {
                    first = new T();
                    first.Run();
                }
                catch (Exception ex)
                {
                    using (var game = new ExceptionGame(ex))
                        game.Run();
                }
                finally
                {
                    if (first != null)
                        first.Dispose();
                }
            }
        }

        /// <summary>
        /// Loads every asset used by the menus, lobby, HUD and match, and hands shared ones to
        /// globalHelpers and to the static LoadContent methods of the other game classes. It then
        /// sizes the minimaps and creates the render targets. It must finish before the first Draw,
        /// which uses all of these.
        /// </summary>
        protected override void LoadContent()
        {   
            globalHelpers.Content = Content;
            circleTex = Content.Load<Texture2D>("Textures/circle");
            boxTex = Content.Load<Texture2D>("Textures/whitebox");
            minimapGlass = Content.Load<Texture2D>("Textures/Radar/Glass Texture_000");
            radarBlip = Content.Load<Texture2D>("Textures/Radar/Radar Blip_000");
            radarScreen = Content.Load<Texture2D>("Textures/Radar/Radar_Screen_000");
            titleScreens[0] = Content.Load<Texture2D>("Textures/TitleBack");
            titleScreens[1] = Content.Load<Texture2D>("Textures/TitleScreen_Trademark");
            titleScreens[2] = Content.Load<Texture2D>("Textures/TitleBack_lonely");
            titleScreens[3] = Content.Load<Texture2D>("Textures/TitleAlt");
            globalHelpers.creditsScreen = Content.Load<Texture2D>("Textures/TitleBack_lonely");

            targetRetRed = Content.Load<Texture2D>("Textures/Active_Reticule_000");
            targetRetRedGlow = Content.Load<Texture2D>("Textures/Active_Reticule_Glow_000");
            targetRetWhite = Content.Load<Texture2D>("Textures/Inactive_Reticule_000");
            targetRetWhiteGlow = Content.Load<Texture2D>("Textures/Inactive_Reticule_Glow_000");

            targetBoxTex = Content.Load<Texture2D>("Textures/Target Box_White_000");
            targetBoxTexGlow = Content.Load<Texture2D>("Textures/Target_Box_White_Glow_000");

            HelpMenu.LoadContent(Content);
            ScoreMenu.LoadContent(Content);

            HealthBar.LoadContent(Content);

            lobbySong = Content.Load<Song>("Audio/Music/Virtutes Instrumenti");
            staticSong = Content.Load<Song>("Audio/Waves/RadioTune");
            battleSong0 = Content.Load<Song>("Audio/Music/Impact Intermezzo");
            battleSong1 = Content.Load<Song>("Audio/Music/Scattershot");
            battleSong2 = Content.Load<Song>("Audio/Music/Round Drums");
            battleSong3 = Content.Load<Song>("Audio/Music/Harmful or Fatal");
            battleSong4 = Content.Load<Song>("Audio/Music/In a Heartbeat");
            battleSong5 = Content.Load<Song>("Audio/Music/What You Want ver 2");
            // Starting music volume. FadeMusicIn ramps back up to this level, and FadeMusicOut
            // lowers from it in steps of 0.01.
            MediaPlayer.Volume = 0.5f;

            globalHelpers.gameLobbyBase = Content.Load<Texture2D>("Textures/Lobby/GameLobbyBase");
            globalHelpers.readyActiveUnselected = Content.Load<Texture2D>("Textures/Lobby/ready-active");
            globalHelpers.readyActiveSelected = Content.Load<Texture2D>("Textures/Lobby/ready-highlighted-active");
            globalHelpers.readyInactiveUnselected = Content.Load<Texture2D>("Textures/Lobby/ready-inactive");
            globalHelpers.readyInactiveSelected = Content.Load<Texture2D>("Textures/Lobby/ready-highlighted-inactive");
            globalHelpers.leaveActiveUnselected = Content.Load<Texture2D>("Textures/Lobby/leave-active");
            globalHelpers.leaveActiveSelected = Content.Load<Texture2D>("Textures/Lobby/leave-highlighted-active");
            globalHelpers.leaveInactiveUnselected = Content.Load<Texture2D>("Textures/Lobby/leave-inactive");
            globalHelpers.leaveInactiveSelected = Content.Load<Texture2D>("Textures/Lobby/leave-highlighted-inactive");

            globalHelpers.effect = Content.Load<Effect>("effects");
            globalHelpers.normalMapEffect = Content.Load<Effect>("normeffects");
            globalHelpers.pointLightEffect = Content.Load<Effect>("Models\\Asteroids\\InstancedModel");

            SkySphere.SkySphere.LoadContent(Content);

            Ship.LoadContent(Content);
            Asteroid.LoadContent(Content);            
            Bullet.Initialize();
            Missile.Initialize();
            Missile.LoadContent(Content);
            Explosion.Initialize();

            arrowModel = Content.Load<Model>("Models\\Arrow\\pyramid");

            globalHelpers.gameFont = Content.Load<SpriteFont>("Fonts/GameFontReg");
            globalHelpers.gameFontBold = Content.Load<SpriteFont>("Fonts/GameFontBold");
            globalHelpers.gameFontBig = Content.Load<SpriteFont>("Fonts/GameFontRegBig");
            globalHelpers.gameFontScore = Content.Load<SpriteFont>("Fonts/GameFontScoreReg");
            globalHelpers.gameFontScoreBold = Content.Load<SpriteFont>("Fonts/GameFontScoreBold");
            globalHelpers.soundEngine = Content.Load<SoundEffect>("Audio/Waves/engine3");
            // A single engine sound instance is created from the loaded effect and kept on
            // globalHelpers for reuse.
            globalHelpers.soundEngineInstance = globalHelpers.soundEngine.CreateInstance();
            globalHelpers.soundHyperspaceActivation = Content.Load<SoundEffect>("Audio/Waves/hyperspace_activate");
            globalHelpers.soundExplosion2 = Content.Load<SoundEffect>("Audio/Waves/explosion2");
            globalHelpers.soundExplosion3 = Content.Load<SoundEffect>("Audio/Waves/explosion3");

            // Copied once here, so DrawMenu's full-screen title image uses the viewport bounds as
            // they were at load time.
            mainViewport = globalHelpers.graphics.GraphicsDevice.Viewport;

            MinimapBGTex = Content.Load<Texture2D>("Textures/Radar/Radar_Screen_000");
            // Builds a 1×1 texture whose single pixel is set to white.
            MinimapTex = new Texture2D(globalHelpers.graphics.GraphicsDevice, 1, 1);
            Color[] white = new Color[1];
            MinimapTex.GetData(white);
            white[0] = Color.White;
            MinimapTex.SetData(white);
            // Scale that turns unscaled minimap units into pixels. With a 720-pixel viewport, 720
            // / 380 ≈ 1.895, so each 110-unit side becomes 208 pixels and the 30-unit margin
            // becomes 56.
            miniMapScale = (float)globalHelpers.graphics.GraphicsDevice.Viewport.Height / 380.0f;
            MinimapBGRect.Height = (int)((double)MinimapBGRect.Height * miniMapScale);
            MinimapBGRect.Width = (int)((double)MinimapBGRect.Width * miniMapScale);
            MinimapBGRect.X = (int)((double)minimapOffset * miniMapScale);
            // Bottom-left placement: Y is the viewport height minus 120 scaled units. For example,
            // 720 − 227.4 = 492.6, which truncates to 492.
            MinimapBGRect.Y = (int)((double)globalHelpers.graphics.GraphicsDevice.Viewport.Height - (double)(minimapOffset * 4) * miniMapScale);
            MinimapBGBRect.Height = (int)((double)MinimapBGBRect.Height * miniMapScale);
            MinimapBGBRect.Width = (int)((double)MinimapBGBRect.Width * miniMapScale);
            // Bottom-right placement: X is the viewport width minus the same 120 scaled units, so
            // 1280 − 227.4 truncates to 1052. Y matches the other minimap.
            MinimapBGBRect.X = (int)((double)globalHelpers.graphics.GraphicsDevice.Viewport.Width - (double)(minimapOffset * 4) * miniMapScale);
            MinimapBGBRect.Y = (int)((double)globalHelpers.graphics.GraphicsDevice.Viewport.Height - (double)(minimapOffset * 4) * miniMapScale);
            // Integer division gives (7, 7) for the 15×15 blip rectangle.
            miniMapItemOrigin = new Vector2(NextMinimapItem.Height / 2, NextMinimapItem.Width / 2);

            // The 400×400 minimap targets match the blip coordinate space, which is centred on
            // (200, 200) and ranges over 0–400 on each axis.
            redtargetPrime = new RenderTarget2D(GraphicsDevice, 100, 100);
            redtargetLock = new RenderTarget2D(GraphicsDevice, 100, 100);
            greentarget = new RenderTarget2D(GraphicsDevice, 100, 100);
            redtarget = new RenderTarget2D(GraphicsDevice, 100, 100);
            FminimapTarget = new RenderTarget2D(GraphicsDevice, 400, 400);
            BminimapTarget = new RenderTarget2D(GraphicsDevice, 400, 400);

            spriteBatch = new SpriteBatch(GraphicsDevice);
        }

        /// <summary>
        /// Chooses one mode per frame in a fixed priority. A disposed session is dropped first and
        /// input is read. Then it runs, in order of priority: credits, the title menu when there is
        /// no session, the score screen when the game is over, the lobby, or the live match.
        /// Credits, and a session that ends during lobby input, return before base.Update.
        /// </summary>
        protected override void Update(GameTime gameTime)
        {
            if (globalHelpers.networkSession != null)
            {
                // A disposed but still referenced session is cleared here. The game goes back to
                // the menu with controller selection reset, so the "Press Start" prompt shows
                // again.
                if (globalHelpers.networkSession.IsDisposed)
                {
                    globalHelpers.foundPlayerController = false;
                    globalHelpers.gameManager.RestartAtMenu();
                    globalHelpers.networkSession = null;
                }
            }

            // The engine light count starts from zero every frame, before any ship updates.
            globalHelpers.m_engineLightCount = 0;
            gs_upSW.Reset();
            gs_upSW.Start();
            
            // Input is read before any branch, so credits, menu and lobby code all see this
            // frame's current and last pad and keyboard states.
            GetInput(gameTime);

            if (globalHelpers.showCredits)
            {
                Credits.Update(gameTime);
                return;
            }

            if (globalHelpers.networkSession == null)
            {
                globalHelpers.gameManager.UpdateMenuScreen();
            }
            else if (globalHelpers.gameManager.gameOver)
            {
                // A finished match hands control to the score screen, marked as not in-game, and
                // the simulation stops updating.
                ScoreMenu.Active = true;
                ScoreMenu.InGame = false;
            }
            else if (globalHelpers.networkSession.SessionState == NetworkSessionState.Lobby)
            {
                globalHelpers.gameManager.HandleLobbyInput();

                if (globalHelpers.networkSession == null)// prevents a crash upon exiting the session
                    return;

                // The host drains client packets in the lobby too, with a delta of 0, so a
                // team-change request is applied and flagged before the broadcast below.
                if (globalHelpers.networkSession.IsHost)
                    ServerReadInputFromClients((LocalNetworkGamer)globalHelpers.networkSession.Host, 0.0f);

                // After a team change the host sends one packet holding a GameState record
                // followed by a PlayerFullUpdate record for every gamer. The fields are written in
                // the same order that ClientReadGameStateFromServer reads them.
                if (globalHelpers.networkSession.IsHost && writeTeams)
                {
                    LocalNetworkGamer gamer2 = (LocalNetworkGamer)globalHelpers.networkSession.Host;
                    byte b = (byte)Game1.PacketType.GameState;
                    globalHelpers.packetWriter.Write(b);
                    globalHelpers.packetWriter.Write(globalHelpers.gameManager.maxGameTimeSetting);
                    globalHelpers.packetWriter.Write(globalHelpers.gameManager.numSpawns);
                    globalHelpers.packetWriter.Write(globalHelpers.gameManager.gameOver);
                    globalHelpers.packetWriter.Write(globalHelpers.gameManager.difficulty);
                    globalHelpers.packetWriter.Write(globalHelpers.gameManager.fillWithAI);
                    globalHelpers.packetWriter.Write(globalHelpers.gameManager.maxKills);
                    globalHelpers.packetWriter.Write(globalHelpers.gameManager.maxTotalPlayers);
                    foreach (NetworkGamer networkPlayer in globalHelpers.networkSession.AllGamers)
                    {
                        Player player = networkPlayer.Tag as Player;
                        b = (byte)Game1.PacketType.PlayerFullUpdate;
                        globalHelpers.packetWriter.Write(b);
                        globalHelpers.packetWriter.Write(player.playerId);
                        globalHelpers.packetWriter.Write((byte)player.team);
                        globalHelpers.packetWriter.Write(player.deaths);
                        globalHelpers.packetWriter.Write(player.kills);
                        globalHelpers.packetWriter.Write(player.playerName);
                        // In the lobby the hitpoints field carries a fixed 10.0. Clients copy it
                        // into ship.hitpoints like any other PlayerFullUpdate.
                        globalHelpers.packetWriter.Write(10.0);
                    }
                    writeTeams = false;
                    // The flag is cleared before sending, so one team change produces one
                    // broadcast. SendDataOptions.None gives no delivery or ordering guarantee.
                    gamer2.SendData(globalHelpers.packetWriter, SendDataOptions.None);
                }
                if (!globalHelpers.networkSession.IsHost)
                {
                    foreach (LocalNetworkGamer gamer in globalHelpers.networkSession.LocalGamers)
                    {
                        Player player = gamer.Tag as Player;

                        // A local gamer with no Player in its Tag triggers JoinSession. The read
                        // below still runs for that gamer in the same pass.
                        if (player == null)
                        {
                            globalHelpers.gameManager.JoinSession();
                        }

                        // Milliseconds × 0.001 converts the frame's millisecond component to
                        // seconds; for example, 16 ms gives 0.016.
                        ClientReadGameStateFromServer(gamer, gameTime.ElapsedGameTime.Milliseconds * 0.001f);
                    }
                }
            }
            else
            {
                UpdateNetworkGame(gameTime);
            }

            base.Update(gameTime);
            gs_upSW.Stop();
        }

        /// <summary>
        /// Draws one message on a black screen outside the normal Draw call by calling BeginDraw
        /// and EndDraw itself. If the device cannot begin drawing this frame, nothing happens.
        /// </summary>
        public void DrawText(string message)
        {
            if (!BeginDraw())
                return;

            GraphicsDevice.Clear(Color.Black);

            spriteBatch.Begin();
            // Draw the string twice to create a drop shadow, first in black offset by one pixel...
            spriteBatch.DrawString(globalHelpers.gameFont, message, new Vector2(161, 161), Color.Black);
            // ... and then in white at the original position.
            spriteBatch.DrawString(globalHelpers.gameFont, message, new Vector2(160, 160), Color.White);
            spriteBatch.End();
            EndDraw();
        }

        /// <summary>
        /// One match frame. The static object lists advance first on every machine. The host then
        /// runs the game rules and broadcasts. Each local gamer updates and, on clients, sends its
        /// input. Only after that is the session pumped and the incoming packets read.
        /// </summary>
        private void UpdateNetworkGame(GameTime gameTime)
        {
            // TotalSeconds keeps the fraction, so a 16.7 ms frame gives 0.0167.
            float delta = (float)gameTime.ElapsedGameTime.TotalSeconds;
            Asteroid.Update(delta);
            Bullet.Update(delta);
            Missile.Update(delta);
            Explosion.Update(delta);

            if(globalHelpers.networkSession.IsHost)
            {
                UpdateServer(gameTime);
            }

            // UpdateLocalGamer clears gameStarting on its first successful call. With several
            // local gamers, only the first one binds currentPlayer, and later calls in the same
            // frame update that already bound player.
            foreach(LocalNetworkGamer gamer in globalHelpers.networkSession.LocalGamers)
            {
                UpdateLocalGamer(gamer, gameTime);
            }

            if (globalHelpers.networkSession != null)
            {
                // Pumping the session delivers incoming data, which is read right after in the
                // same frame.
                globalHelpers.networkSession.Update();

                //Catch network errors
                try
                {
                    // The host reads client input, and every other local gamer reads the host's
                    // state records. If an exception is thrown while reading, its stack trace is
                    // printed to the console and the frame carries on.
                    foreach (LocalNetworkGamer gamer in globalHelpers.networkSession.LocalGamers)
                    {
                        if (gamer.IsHost)
                        {
                            ServerReadInputFromClients(gamer, delta);
                        }
                        else
                        {
                            ClientReadGameStateFromServer(gamer, delta);
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Drives the battle music and binds the local Player on the first match frame. It then
        /// updates that player and the AI ships, and on clients packs this frame's ship state and
        /// fire requests into one ClientUpdate record for the host.
        /// </summary>
        private void UpdateLocalGamer(LocalNetworkGamer gamer, GameTime gameTime)
        {
            int songSelection;
            // While the lobby song is still current, or the battle song is within five seconds of
            // its end, the volume is stepped down. Otherwise a random one of seven songs is
            // offered to FadeMusicIn.
            if (currentSong == lobbySong || MusicAlmostDone(gameTime))
            {
                FadeMusicOut();
            }
            else
            {
                // A new number is drawn every frame. FadeMusicIn only starts playback when the
                // player is stopped or paused, so the song heard is the one drawn on that frame.
                // Case 6 offers the lobby song, which the branch above then fades out on the next
                // frame.
                songSelection = globalHelpers.random.Next(7);

                switch(songSelection)
                {
                    case 0:
                        FadeMusicIn(battleSong0, gameTime);
                        break;
                    case 1:
                        FadeMusicIn(battleSong1, gameTime);
                        break;
                    case 2:
                        FadeMusicIn(battleSong2, gameTime);
                        break;
                    case 3:
                        FadeMusicIn(battleSong3, gameTime);
                        break;
                    case 4:
                        FadeMusicIn(battleSong4, gameTime);
                        break;
                    case 5:
                        FadeMusicIn(battleSong5, gameTime);
                        break;
                    case 6:
                        FadeMusicIn(lobbySong, gameTime);
                        break;
                }
            }
            
            // On the first match frame the local Player comes from the gamer's Tag. Without one,
            // JoinSession is called and the rest of this update is skipped; gameStarting stays
            // true, so the next frame tries again.
            if (gameStarting)
            {
                Player player = gamer.Tag as Player;
                globalHelpers.currentPlayer = player;

                if (globalHelpers.currentPlayer == null)
                {
                    globalHelpers.gameManager.JoinSession();
                    return;
                }
            }
            // The host places the ships once and sets writeState, so the next UpdateServer run
            // sends a GameState record to everyone.
            if (gameStarting && globalHelpers.networkSession.IsHost)
            {
                globalHelpers.m_serverClass.m_sectorMap.InitializeShips();
                writeState = true;
            }
            gameStarting = false;

            // Player input and the local ship update every frame. AI ships are updated here on
            // both host and clients, while the host's UpdateServer also calls Player.Update for
            // each AI.
            globalHelpers.currentPlayer.UpdateInput(gameTime);
            globalHelpers.currentPlayer.ship.Update(gameTime);

            foreach (Player player2 in globalHelpers.aiPlayers)
            {
                if (player2 == null) continue;
                player2.ship.Update(gameTime);
            }
            if (!globalHelpers.networkSession.IsHost)
            {
                // ClientUpdate layout, read back field by field by ServerReadInputFromClients: tag
                // byte, position, rotation, speed as a double, respawn flag, bullet count,
                // missile-fire flag, then the target's player id or -1.
                globalHelpers.packetWriter.Write((byte)Game1.PacketType.ClientUpdate);
                globalHelpers.packetWriter.Write(globalHelpers.currentPlayer.ship.Position);
                globalHelpers.packetWriter.Write(globalHelpers.currentPlayer.ship.Rotation);
                globalHelpers.packetWriter.Write((double)globalHelpers.currentPlayer.ship.Speed);
                globalHelpers.packetWriter.Write(globalHelpers.currentPlayer.ship.respawn);
                // Respawn is a one-shot flag. It is cleared once written, so the host revives the
                // ship (active, 30 hitpoints) once per request.
                globalHelpers.currentPlayer.ship.respawn = false;

                globalHelpers.packetWriter.Write(globalHelpers.localBullets);
                globalHelpers.packetWriter.Write(globalHelpers.localFireMissile);

                // -1 stands for no target, and the host then creates no missile.
                if (globalHelpers.currentPlayer.ship.TargetShip == null)
                {
                    globalHelpers.packetWriter.Write(-1);
                }
                else
                {
                    globalHelpers.packetWriter.Write(globalHelpers.currentPlayer.ship.TargetShip.player.playerId);
                }

                // The shot counters are cleared after being packed, so the same shots are not
                // reported in the next packet.
                globalHelpers.localBullets = 0;
                globalHelpers.localFireMissile = false;
                gamer.SendData(globalHelpers.packetWriter, SendDataOptions.InOrder, globalHelpers.networkSession.Host);
            }
            else
            {
                // The host sends no ClientUpdate but still clears the counters every frame, so
                // they never carry over.
                globalHelpers.localBullets = 0;
                globalHelpers.localFireMissile = false;
            }
        }

        /// <summary>
        /// Host-only match step. It runs the AI and collisions and decides whether the match is
        /// over. It then appends GameState, player, asteroid, bullet, explosion and missile records
        /// to the shared packetWriter and sends the whole batch to every gamer as one in-order
        /// packet.
        /// </summary>
        private void UpdateServer(GameTime gameTime)
        {
            LocalNetworkGamer gamer = (LocalNetworkGamer)globalHelpers.networkSession.Host;
            foreach (Player player in globalHelpers.aiPlayers)
            {
                if(player != null)
                {
                    player.Update(gameTime);
                    // willCollide is cleared after each AI update and before CheckCollisions runs
                    // below.
                    player.ship.willCollide = false;
                }
            }

            globalHelpers.m_serverClass.CheckCollisions();

            Asteroid.ResetAstroids();

            if (!globalHelpers.gameManager.gameOver)
            {
                // A maxGameTimeSetting of 999 turns off the time limit. Otherwise the match ends
                // once the wall-clock time since gameStarted exceeds maxGameTime.
                if (globalHelpers.gameManager.maxGameTimeSetting != 999 &&
                    (DateTime.Now - globalHelpers.gameManager.gameStarted) > globalHelpers.gameManager.maxGameTime)
                {
                    globalHelpers.gameManager.gameOver = true;
                }

                // A team still has players while any member has fewer than numSpawns + 1 deaths.
                // For example, with numSpawns at 2 a player counts until their third death. Any
                // player reaching maxKills ends the match at once.
                bool redTeamHasPlayers = false;
                bool blueTeamHasPlayers = false;
                foreach (NetworkGamer networkPlayer in globalHelpers.networkSession.AllGamers)
                {
                    Player player = networkPlayer.Tag as Player;
                    if (player.deaths < globalHelpers.gameManager.numSpawns + 1)
                    {
                        if (player.team == 0)
                        {
                            redTeamHasPlayers = true;
                        }
                        else
                        {
                            blueTeamHasPlayers = true;
                        }
                    }

                    if (player.kills >= globalHelpers.gameManager.maxKills)
                    {
                        globalHelpers.gameManager.gameOver = true;
                        break;
                    }
                }

                foreach (Player player in globalHelpers.aiPlayers)
                {
                    if (player == null) continue;
                    if(player.deaths < globalHelpers.gameManager.numSpawns + 1)
                    {
                        if (player.team == 0)
                        {
                            redTeamHasPlayers = true;
                        }
                        else
                        {
                            blueTeamHasPlayers = true;
                        }
                    }

                    if (player.kills >= globalHelpers.gameManager.maxKills)
                    {
                        globalHelpers.gameManager.gameOver = true;
                        break;
                    }
                }

                // The match also ends when either team has no one left, which includes a team that
                // never had any members.
                if(!redTeamHasPlayers || !blueTeamHasPlayers)
                {
                    globalHelpers.gameManager.gameOver = true;
                }

                // Any game-over reason forces a GameState record this frame, so clients learn of
                // gameOver together with the other settings.
                if (globalHelpers.gameManager.gameOver)
                {
                    writeState = true;
                }
            }

            // GameState layout: maxGameTimeSetting, numSpawns, gameOver, difficulty as a string,
            // fillWithAI, maxKills, maxTotalPlayers. The client's GameState case reads the fields
            // in the same order.
            if (writeState)
            {
                byte b = (byte)Game1.PacketType.GameState;
                globalHelpers.packetWriter.Write(b);
                globalHelpers.packetWriter.Write(globalHelpers.gameManager.maxGameTimeSetting);
                globalHelpers.packetWriter.Write(globalHelpers.gameManager.numSpawns);
                globalHelpers.packetWriter.Write(globalHelpers.gameManager.gameOver);
                globalHelpers.packetWriter.Write(globalHelpers.gameManager.difficulty);
                globalHelpers.packetWriter.Write(globalHelpers.gameManager.fillWithAI);
                globalHelpers.packetWriter.Write(globalHelpers.gameManager.maxKills);
                globalHelpers.packetWriter.Write(globalHelpers.gameManager.maxTotalPlayers);
                writeState = false;
            }
            // TotalGameTime.Seconds is the 0–59 seconds component, so this fires on the first
            // frame after each whole second. For example, going from 4.98 s to 5.01 s changes 4 to
            // 5 and sends full records for every human and AI player.
            if (lastSecondUpdate != gameTime.TotalGameTime.Seconds)
            {
                lastSecondUpdate = gameTime.TotalGameTime.Seconds;
                foreach (NetworkGamer networkPlayer in globalHelpers.networkSession.AllGamers)
                {
                    Player player = networkPlayer.Tag as Player;
                    byte b = (byte)Game1.PacketType.PlayerFullUpdate;
                    globalHelpers.packetWriter.Write(b);
                    globalHelpers.packetWriter.Write(player.playerId);
                    globalHelpers.packetWriter.Write((byte)player.team);
                    globalHelpers.packetWriter.Write(player.deaths);
                    globalHelpers.packetWriter.Write(player.kills);
                    globalHelpers.packetWriter.Write(player.playerName);
                    // PlayerFullUpdate layout: id, team as a byte, deaths, kills, name, then
                    // hitpoints as a double.
                    globalHelpers.packetWriter.Write((double)player.ship.hitpoints);
                }

                foreach (Player player in globalHelpers.aiPlayers)
                {
                    if (player != null)
                    {
                        byte b = (byte)Game1.PacketType.PlayerFullUpdate;
                        globalHelpers.packetWriter.Write(b);
                        globalHelpers.packetWriter.Write(player.playerId);
                        globalHelpers.packetWriter.Write((byte)player.team);
                        globalHelpers.packetWriter.Write(player.deaths);
                        globalHelpers.packetWriter.Write(player.kills);
                        globalHelpers.packetWriter.Write(player.playerName);
                        globalHelpers.packetWriter.Write((double)player.ship.hitpoints);
                    }
                }
            }
            lastUpdateSent++;
            // Position records are spread over three frames. With five gamers, counter 0 sends
            // indices 0 and 3, counter 1 sends 1 and 4, and counter 2 sends 2. The AI array is
            // split the same way in the next loop.
            for (int i = updateCounter; i < globalHelpers.networkSession.AllGamers.Count; i += 3)//Check every 3 frames
            {
                Player player = globalHelpers.networkSession.AllGamers[i].Tag as Player;
                byte b = (byte)Game1.PacketType.Player;
                globalHelpers.packetWriter.Write(b);
                globalHelpers.packetWriter.Write(player.playerId);
                globalHelpers.packetWriter.Write(player.ship.Position);
                globalHelpers.packetWriter.Write(player.ship.Rotation);
                globalHelpers.packetWriter.Write((double)player.ship.Speed);
                // Player record layout: id, position, rotation, speed as a double, then the active
                // flag.
                globalHelpers.packetWriter.Write(player.ship.isActive);
            }
            for (int i = updateCounter; i < globalHelpers.aiPlayers.Length; i += 3)
            {
                Player player = globalHelpers.aiPlayers[i];
                if (player != null)
                {
                    byte b = (byte)Game1.PacketType.Player;
                    globalHelpers.packetWriter.Write(b);
                    globalHelpers.packetWriter.Write(player.playerId);
                    globalHelpers.packetWriter.Write(player.ship.Position);
                    globalHelpers.packetWriter.Write(player.ship.Rotation);
                    globalHelpers.packetWriter.Write((double)player.ship.Speed);
                    globalHelpers.packetWriter.Write(player.ship.isActive);
                }
            }
            // Wraps after 2, so the counter runs 0, 1, 2, 0 and so on.
            updateCounter++;
            if (updateCounter > 2)
            {
                updateCounter = 0;
            }
            // When a full state dump is requested, every asteroid is sent as RoidFull. Otherwise
            // only the indices queued in gs_updateAsteroids, up to gs_updateAsteroidsCount, are
            // sent as RoidUpdates. Either way the queue count is reset inside the same lock that
            // guards the queue.
            if (globalHelpers.UpdateStateRequested)
            {
                lock (Asteroid.gs_updateAsteroids)
                {
                    for (int i = 0; i < Asteroid.gs_asteroidList.Count(); ++i)
                    {
                        byte b = (byte)Game1.PacketType.RoidFull;
                        globalHelpers.packetWriter.Write(b);
                        globalHelpers.packetWriter.Write(i);
                        globalHelpers.packetWriter.Write(Asteroid.gs_asteroidList[i].isActive);
                        // Only active asteroids carry a body: centre, rotation, rotation delta,
                        // velocity, a size byte and a type byte. ReadAsteroidState reads exactly
                        // these fields after the active flag.
                        if (Asteroid.gs_asteroidList[i].isActive)
                        {
                            globalHelpers.packetWriter.Write(Asteroid.gs_asteroidList[i].boundSph.Center);
                            globalHelpers.packetWriter.Write(Asteroid.gs_asteroidList[i].rotation);
                            globalHelpers.packetWriter.Write(Asteroid.gs_asteroidList[i].dRot);
                            globalHelpers.packetWriter.Write(Asteroid.gs_asteroidList[i].velocity);
                            // Size and type index travel as single bytes, so both must stay within
                            // 0–255 to arrive unchanged.
                            byte s = (byte)Asteroid.gs_asteroidList[i].size;
                            globalHelpers.packetWriter.Write(s);

                            byte ty = (byte)Asteroid.gs_asteroidList[i].m_typeIndex;
                            globalHelpers.packetWriter.Write(ty);
                        }
                    }
                    Asteroid.gs_updateAsteroidsCount = 0;
                }
            }
            else
            {
                lock (Asteroid.gs_updateAsteroids)
                {
                    for (int j = 0; j < Asteroid.gs_updateAsteroidsCount; ++j)
                    {
                        int i = Asteroid.gs_updateAsteroids[j];
                        byte b = (byte)Game1.PacketType.RoidUpdates;
                        globalHelpers.packetWriter.Write(b);
                        globalHelpers.packetWriter.Write(i);
                        globalHelpers.packetWriter.Write(Asteroid.gs_asteroidList[i].isActive);
                        if (Asteroid.gs_asteroidList[i].isActive)
                        {
                            globalHelpers.packetWriter.Write(Asteroid.gs_asteroidList[i].boundSph.Center);
                            globalHelpers.packetWriter.Write(Asteroid.gs_asteroidList[i].rotation);
                            globalHelpers.packetWriter.Write(Asteroid.gs_asteroidList[i].dRot);
                            globalHelpers.packetWriter.Write(Asteroid.gs_asteroidList[i].velocity);
                            byte s = (byte)Asteroid.gs_asteroidList[i].size;
                            globalHelpers.packetWriter.Write(s);

                            byte ty = (byte)Asteroid.gs_asteroidList[i].m_typeIndex;
                            globalHelpers.packetWriter.Write(ty);
                        }
                    }
                    Asteroid.gs_updateAsteroidsCount = 0;
                }
            }
            // Bullet updates are skipped on a full-dump frame, and their queue is kept for the
            // next frame. Otherwise each queued index sends its active flag and owner id, and then
            // the queue is cleared.
            if (!globalHelpers.UpdateStateRequested)
            {
                lock (globalHelpers.updateBullets)
                {
                    foreach (int bullet in globalHelpers.updateBullets)
                    {
                        byte b = (byte)Game1.PacketType.BulletUpdates;
                        globalHelpers.packetWriter.Write(b);
                        globalHelpers.packetWriter.Write(bullet);
                        globalHelpers.packetWriter.Write(Bullet.bulletList[bullet].isActive);
                        globalHelpers.packetWriter.Write(Bullet.bulletList[bullet].playerID);
                    }
                }

                lock (globalHelpers.updateBullets)
                {
                    globalHelpers.updateBullets.Clear();
                }
            }

            // Explosion records carry position, velocity and size. The client reads size as an
            // Int32, so the size field written here must be a 32-bit int.
            lock (Explosion.gs_explosionUpdates)
            {
                foreach (Explosion.ExplosionNetwork explosion in Explosion.gs_explosionUpdates)
                {
                    byte b = (byte)Game1.PacketType.Explosion;
                    globalHelpers.packetWriter.Write(b);
                    globalHelpers.packetWriter.Write(explosion.position);
                    globalHelpers.packetWriter.Write(explosion.velocity);
                    globalHelpers.packetWriter.Write(explosion.size);
                }
                Explosion.gs_explosionUpdates.Clear();
            }
            // Missile layout: index, active flag, owner id, position, rotation, speed as a double,
            // then the target's player id or -1.
            lock (Missile.gs_updateMissiles)
            {
                foreach (int missile in Missile.gs_updateMissiles)
                {
                    byte b = (byte)Game1.PacketType.MissileUpdates;
                    globalHelpers.packetWriter.Write(b);
                    globalHelpers.packetWriter.Write(missile);
                    globalHelpers.packetWriter.Write(Missile.missileList[missile].isActive);
                    globalHelpers.packetWriter.Write(Missile.missileList[missile].playerId);
                    globalHelpers.packetWriter.Write(Missile.missileList[missile].position);
                    globalHelpers.packetWriter.Write(Missile.missileList[missile].rotation);
                    globalHelpers.packetWriter.Write((double)(Missile.missileList[missile].speed));
                    if (Missile.missileList[missile].targetShip == null)
                    {
                        globalHelpers.packetWriter.Write(-1);
                    }
                    else
                    {
                        globalHelpers.packetWriter.Write(Missile.missileList[missile].targetShip.player.playerId);
                    }
                }

                // Monitor locks are re-entrant, so taking gs_updateMissiles again on the same
                // thread does not block.
                lock (Missile.gs_updateMissiles)
                {
                    Missile.gs_updateMissiles.Clear();
                }
            }

            // Everything appended this frame goes out as one in-order packet to all gamers. An
            // empty writer sends nothing.
            if (globalHelpers.packetWriter.Length > 0)
            {
                gamer.SendData(globalHelpers.packetWriter, SendDataOptions.InOrder);
            }
            
            // The full-dump request is served once and then cleared.
            globalHelpers.UpdateStateRequested = false;
        }

        /// <summary>
        /// Host side: reads every pending packet for this gamer. A packet from a remote sender is
        /// read as one tag followed by its body. PlayerChangeTeams flips the sender's team and sets
        /// writeTeams. ClientUpdate applies the sender's ship state and spawns bullets and a
        /// missile for that sender. Packets from local senders are taken off the queue but not
        /// read.
        /// </summary>
        private void ServerReadInputFromClients(LocalNetworkGamer gamer, float delta)
        {
            while (gamer.IsDataAvailable)
            {
                NetworkGamer sender;
                PacketReader reader = globalHelpers.packetReader;//I move this out so I don't create a reader for every gamer with packets, which should only be the host

                gamer.ReceiveData(reader, out sender);

                if (!sender.IsLocal)
                {
                    Player remotePlayer = sender.Tag as Player;

                    byte b = globalHelpers.packetReader.ReadByte();
                    if (b == (byte)Game1.PacketType.PlayerChangeTeams)
                    {
                        // The team toggles between 0 and 1; any value other than 0 becomes 0.
                        remotePlayer.team = (remotePlayer.team == 0) ? 1 : 0;
                        writeTeams = true;
                    }

                    if (b == (byte)Game1.PacketType.ClientUpdate)
                    {
                        // Arguments are evaluated left to right, so position, rotation and speed
                        // are read in the order the client wrote them.
                        remotePlayer.ship.NetworkUpdate(reader.ReadVector3(), reader.ReadQuaternion(), (float)reader.ReadDouble());
                        // A respawn request makes the ship active again with 30 hitpoints.
                        if (reader.ReadBoolean())
                        {
                            remotePlayer.ship.isActive = true;
                            remotePlayer.ship.hitpoints = 30f;
                        }

                        int bulletCount = globalHelpers.packetReader.ReadInt32();
                        bool fire = globalHelpers.packetReader.ReadBoolean();
                        int pid = globalHelpers.packetReader.ReadInt32();

                        // The requested shot count is capped at the size of the bullet list. For
                        // example, a report of 500 with 200 slots spawns 200, and a negative count
                        // spawns none.
                        bulletCount = Math.Min(bulletCount, Bullet.bulletList.Count());

                        for (int i = 0; i < bulletCount; ++i)
                        {
                            Bullet.AddBulletServer(remotePlayer, delta);
                        }

                        // A missile is fired only when the client asked to fire and named a target
                        // this machine can find. An unknown id is ignored.
                        if (fire && pid != -1)
                        {
                            Player player = globalHelpers.FindPlayerByID(pid);
                            if(player != null)
                            {
                                Missile.AddMissileServer(remotePlayer, player.ship);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Client side: each received packet is read record by record until the reader reaches its
        /// end, dispatching on the tag byte. Every case must consume exactly the fields its writer
        /// produced, or the records after it in the same packet are read from the wrong offset.
        /// </summary>
        private void ClientReadGameStateFromServer(LocalNetworkGamer gamer, float dt)
        {
            while (gamer.IsDataAvailable)
            {
                NetworkGamer sender;

                gamer.ReceiveData(globalHelpers.packetReader, out sender);

                //I dont think this loop is needed, but I wrote it in test provide, so cant hurt
                while (globalHelpers.packetReader.Position < globalHelpers.packetReader.Length)
                {
                    byte b = globalHelpers.packetReader.ReadByte();
                    switch ((Game1.PacketType)b)
                    {
                        case Game1.PacketType.Player:
                            {
                                int reamoteId = globalHelpers.packetReader.ReadInt32();
                                Vector3 position = globalHelpers.packetReader.ReadVector3();
                                Quaternion rotation = globalHelpers.packetReader.ReadQuaternion();
                                float speed = (float)globalHelpers.packetReader.ReadDouble();
                                bool shipIsActive = globalHelpers.packetReader.ReadBoolean();

                                // Records for unknown ids, or ids of -1, are read in full and then
                                // dropped.
                                Player player = globalHelpers.FindPlayerByID(reamoteId);

                                if (player != null && player.playerId != -1)
                                {
                                    player.ship.isActive = shipIsActive;
                                }

                                // The host's copy of the local player's own position is not
                                // applied, so local movement is not overwritten. Only its active
                                // flag is taken.
                                if (player != null && player.playerId != -1
                                    && player.playerId != globalHelpers.currentPlayer.playerId)
                                {
                                    player.ship.NetworkUpdate(position, rotation, speed);
                                }
                                break;
                            }
                        // Full and incremental asteroid records share one layout and one reader.
                        case Game1.PacketType.RoidFull:
                            {
                                int roidIndex = globalHelpers.packetReader.ReadInt32();
                                ReadAsteroidState(roidIndex);
                                break;
                            }
                        case Game1.PacketType.RoidUpdates:
                            {
                                int roidIndex = globalHelpers.packetReader.ReadInt32();
                                ReadAsteroidState(roidIndex);
                                break;
                            }
                        // BulletFull carries only an index, which is read and then discarded.
                        case Game1.PacketType.BulletFull:
                            {
                                int bulletIndex = globalHelpers.packetReader.ReadInt32();
                                break;
                            }
                        case Game1.PacketType.BulletUpdates:
                            {
                                int bulletIndex = globalHelpers.packetReader.ReadInt32();
                                bool isActive = globalHelpers.packetReader.ReadBoolean();
                                int playerId = globalHelpers.packetReader.ReadInt32();
                                Bullet.UpdateClientBullet(bulletIndex, isActive, playerId);
                                break;
                            }
                        case Game1.PacketType.MissileUpdates:
                            {
                                int missileIndex = globalHelpers.packetReader.ReadInt32();
                                bool isActive = globalHelpers.packetReader.ReadBoolean();
                                int playerId = globalHelpers.packetReader.ReadInt32();
                                Vector3 position = globalHelpers.packetReader.ReadVector3();
                                Quaternion rotation = globalHelpers.packetReader.ReadQuaternion();
                                float speed = (float)globalHelpers.packetReader.ReadDouble();
                                int targetShipId = globalHelpers.packetReader.ReadInt32();


                                Missile.UpdateClientMissile(missileIndex, isActive, playerId, position, rotation, speed, targetShipId);
                                break;
                            }
                        case Game1.PacketType.Explosion:
                            {
                                var pos = globalHelpers.packetReader.ReadVector3();
                                var dir = globalHelpers.packetReader.ReadVector3();
                                var size = globalHelpers.packetReader.ReadInt32();
                                Explosion.AddExplosion(pos, dir, size);
                                break;
                            }
                        case Game1.PacketType.GameState:
                            {
                                globalHelpers.gameManager.maxGameTimeSetting = globalHelpers.packetReader.ReadInt32();
                                globalHelpers.gameManager.numSpawns = globalHelpers.packetReader.ReadInt32();
                                globalHelpers.gameManager.gameOver = globalHelpers.packetReader.ReadBoolean();
                                globalHelpers.gameManager.difficulty = globalHelpers.packetReader.ReadString();
                                globalHelpers.gameManager.fillWithAI = globalHelpers.packetReader.ReadBoolean();
                                globalHelpers.gameManager.maxKills = globalHelpers.packetReader.ReadInt32();
                                globalHelpers.gameManager.maxTotalPlayers = globalHelpers.packetReader.ReadInt32();
                                break;
                            }
                        case Game1.PacketType.PlayerFullUpdate:
                            {
                                int remotePlayerID = globalHelpers.packetReader.ReadInt32();
                                byte remoteTeam = globalHelpers.packetReader.ReadByte();
                                int deaths = globalHelpers.packetReader.ReadInt32();
                                int kills = globalHelpers.packetReader.ReadInt32();
                                string playerName = globalHelpers.packetReader.ReadString();
                                float shipHP = (float)globalHelpers.packetReader.ReadDouble();

                                // Scores, name, team and hitpoints from the host overwrite the
                                // local copy, including the local player's own.
                                Player player = globalHelpers.FindPlayerByID(remotePlayerID);
                                if (player != null && player.playerId != -1)
                                {
                                    player.kills = kills;
                                    player.deaths = deaths;
                                    player.playerName = playerName;
                                    player.team = remoteTeam;
                                    player.ship.hitpoints = shipHP;
                                }
                                break;
                            }
                        // PlayerChangeTeams carries no body in this direction, so there is nothing
                        // to read.
                        case Game1.PacketType.PlayerChangeTeams:
                            {
                                break;
                            }

                    }
                }
            }
        }

        /// <summary>
        /// Reads the rest of one asteroid record after its index. The active flag, and the full
        /// body when active, are read even when the index falls outside the local list, so the
        /// reader stays aligned for the next record. Only in-range asteroids are updated and
        /// re-initialised.
        /// </summary>
        private void ReadAsteroidState(int roidIndex)
        {
            bool roidIsActive = globalHelpers.packetReader.ReadBoolean();
            bool roidInRange = roidIndex >= 0 && roidIndex < Asteroid.gs_asteroidList.Count();

            if (roidInRange)
                Asteroid.gs_asteroidList[roidIndex].isActive = roidIsActive;

            if (roidIsActive)
            {
                Vector3 center = globalHelpers.packetReader.ReadVector3();
                Quaternion rotation = globalHelpers.packetReader.ReadQuaternion();
                Quaternion dRot = globalHelpers.packetReader.ReadQuaternion();
                Vector3 velocity = globalHelpers.packetReader.ReadVector3();
                byte size = globalHelpers.packetReader.ReadByte();
                // The type byte widens to an int in the range 0–255.
                int typeIndex = globalHelpers.packetReader.ReadByte();

                if (roidInRange)
                {
                    Asteroid.gs_asteroidList[roidIndex].boundSph.Center = center;
                    Asteroid.gs_asteroidList[roidIndex].rotation = rotation;
                    Asteroid.gs_asteroidList[roidIndex].dRot = dRot;
                    Asteroid.gs_asteroidList[roidIndex].velocity = velocity;
                    Asteroid.gs_asteroidList[roidIndex].size = size;
                    Asteroid.gs_asteroidList[roidIndex].m_typeIndex = typeIndex;
                    Asteroid.gs_asteroidList[roidIndex].ClientInitializeRoid();
                }
            }
        }

        /// <summary>
        /// Picks the controlling pad once. After that, each frame shifts current input to last
        /// input and reads fresh states for that pad. While the help or score menu is open, input
        /// goes only to that menu. Otherwise Start/Escape opens help and Back opens the score
        /// screen, each only on the frame it is first pressed.
        /// </summary>
        private void GetInput(GameTime gameTime)
        {
           // Update input from input controller

            if (!globalHelpers.foundPlayerController)
            {
                // Until a controller is found, any other song fades out, and then the static song
                // fades in.
                if (currentSong != staticSong && currentSong != null)
                {
                    FadeMusicOut();
                }
                else
                {
                    FadeMusicIn(staticSong, gameTime);
                }

                // Scans pads 0 to 3 and chooses the first pad whose Start is pressed. Holding the
                // A key picks pad 0 at once, because the keyboard test gives the same answer for
                // every index.
                for (int i = 0; i < 4; i++)
                {
                    if (GamePad.GetState((PlayerIndex)i).Buttons.Start != ButtonState.Pressed &&
                        !Keyboard.GetState().IsKeyDown(Keys.A))
                        continue;

                    GamePadState lastGamePadState = GamePad.GetState((PlayerIndex)i);
                    globalHelpers.foundPlayerController = true;
                    globalHelpers.currentPlayerController = (PlayerIndex)i;
                    // Kept as this frame's states, so they become the last states below and the
                    // picking press does not also act on the title menu.
                    globalHelpers.currentGamePadState = lastGamePadState;
                    globalHelpers.currentKeyboardState = Keyboard.GetState();
                    break;
                }
            }

            // With no controller yet, nothing else reads input this frame.
            if (!globalHelpers.foundPlayerController)
                return;

            globalHelpers.lastKeyboardState = globalHelpers.currentKeyboardState;
            globalHelpers.lastGamePadState = globalHelpers.currentGamePadState;
            globalHelpers.currentKeyboardState = Keyboard.GetState();
            globalHelpers.currentGamePadState = GamePad.GetState(globalHelpers.currentPlayerController);

            // An open menu takes all input and stops here, so Start and Back are not handled again
            // below.
            if (HelpMenu.Active)
            {
                HelpMenu.HandleInput(globalHelpers.currentGamePadState, globalHelpers.currentKeyboardState);
                return;
            }

            if (ScoreMenu.Active)
            {
                ScoreMenu.HandleInput(globalHelpers.currentGamePadState, globalHelpers.currentKeyboardState);
                return;
            }

            // Hotkeys are ignored while the game window is not active.
            if (IsActive)
            {

                if (IsPressed(Buttons.Start, Keys.Escape))
                {
                    // Start/Escape does nothing at the title menu or in the lobby.
                    if (globalHelpers == null ||
                        globalHelpers.networkSession == null ||
                        globalHelpers.networkSession.SessionState == NetworkSessionState.Lobby)
                        return;

                    // Help opens only on the frame the button or key goes down, so holding it does
                    // not reopen the menu right after it closes.
                    if (!globalHelpers.lastGamePadState.IsButtonDown(Buttons.Start) &&
                        !globalHelpers.lastKeyboardState.IsKeyDown(Keys.Escape))
                    {
                        HelpMenu.Active = true;
                    }

                    return;
                }
                // Back opens the in-game score screen on its press edge, checked against both the
                // pad's and the keyboard's last states.
                if (!ScoreMenu.Active)
                {
                    if (globalHelpers.currentGamePadState.IsButtonDown(Buttons.Back) ||
                        globalHelpers.currentKeyboardState.IsKeyDown(Keys.Back))
                    {
                        if (!globalHelpers.lastGamePadState.IsButtonDown(Buttons.Back) &&
                            !globalHelpers.lastKeyboardState.IsKeyDown(Keys.Back))
                        {
                            ScoreMenu.Active = true;
                            ScoreMenu.InGame = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A level test only: it returns true on every frame the key or button is held. Callers
        /// compare against the last states themselves when they need a single press.
        /// </summary>
        private bool IsPressed(Buttons button, Keys key)
        {
            return globalHelpers.currentKeyboardState.IsKeyDown(key) ||
                   globalHelpers.currentGamePadState.IsButtonDown(button);
        }

        /// <summary>
        /// Renders the same mode Update chose, in this order: the controller prompt, credits, the
        /// title menu, the lobby, or the match. Music fades for the menu and lobby are driven from
        /// here, and for the match from UpdateLocalGamer.
        /// </summary>
        protected override void Draw(GameTime gameTime)
        {
            globalHelpers.graphics.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            // Colour and depth are cleared to black, with depth set to the far value 1, at the
            // start of every frame.
            globalHelpers.graphics.GraphicsDevice.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.Black, 1.0f, 0);
            
            if (!globalHelpers.foundPlayerController)
            {
                spriteBatch.Begin();
                spriteBatch.DrawString(globalHelpers.gameFont, "Press Start", new Vector2(100, 100), Color.White);
                spriteBatch.End();
                return;
            }

            if (globalHelpers.showCredits)
            {
                spriteBatch.Begin();
                Credits.Draw(spriteBatch, gameTime);
                spriteBatch.End();
                return;
            }
            else if (globalHelpers.networkSession == null)
            {
                // On the title menu any other song fades out first, and then the static song fades
                // in.
                if (currentSong != staticSong && currentSong != null)
                {
                    FadeMusicOut();
                }
                else
                {
                    FadeMusicIn(staticSong, gameTime);
                }
                DrawMenu();
            }
            else if (globalHelpers.networkSession.SessionState == NetworkSessionState.Lobby)
            {
                globalHelpers.gameManager.DrawLobby(spriteBatch, globalHelpers.graphics.GraphicsDevice, globalHelpers.gameFont);

                // In the lobby any other song fades out. When the lobby song nears its end it
                // fades out and, once silent, FadeMusicIn starts it again.
                if (currentSong != lobbySong && currentSong != null)
                {
                    FadeMusicOut();
                }
                else if(MusicAlmostDone(gameTime))
                {
                    if(FadeMusicOut())
                    {
                        FadeMusicIn(lobbySong, gameTime);
                    }
                }
                else
                {
                    FadeMusicIn(lobbySong, gameTime);
                }
            }
            else
            {
                DrawGame(gameTime);
            }

            base.Draw(gameTime);
        }

        /// <summary>
        /// Draws a title image picked anew each frame, plus the menu text. rando is 90–199 and
        /// decide is 0 to rando − 1. A decide of 0 shows image 0, rando − 1 shows image 2, 42 shows
        /// image 3, and anything else shows image 1. With rando at 100, each special image has a 1
        /// in 100 chance per frame.
        /// </summary>
        private void DrawMenu()
        {
            string message = "A = create session\nX = credits";

            spriteBatch.Begin();
            int rando = globalHelpers.random.Next(90, 200);
            int decide = globalHelpers.random.Next(0, rando);
            if (decide == 0)
            {
                titleIndex = 0;
            }
            else if (decide == rando - 1)
            {
                titleIndex = 2;
            }
            else if (decide == 42)
            {
                titleIndex = 3;
            }
            else
            {
                titleIndex = 1;
            }
            spriteBatch.Draw(titleScreens[titleIndex], mainViewport.Bounds, Color.White);

            // Draw the string twice to create a drop shadow, first in black offset by one pixel...
            spriteBatch.DrawString(globalHelpers.gameFont, message, new Vector2(161, 161), Color.Black);
            // ... and then in gray at the original position.
            spriteBatch.DrawString(globalHelpers.gameFont, message, new Vector2(160, 160), Color.Gray);
            spriteBatch.End();
        }

        /// <summary>
        /// Draws one match frame for the local player, or for the followed ship when spectating.
        /// First the pulsing marker textures and both minimaps are rendered into targets. Then come
        /// the 3D scene, the ship markers, the minimaps on screen, and the HUD overlays.
        /// </summary>
        private void DrawGame(GameTime gameTime)
        {
            // Nothing is drawn until UpdateLocalGamer has bound the local player.
            if (globalHelpers.currentPlayer == null)
                return;

            // Each pass renders into a target and switches back to the back buffer before that
            // target is used as a texture.
            GraphicsDevice.SetRenderTarget(redtarget);
            GraphicsDevice.Clear(Color.Transparent);

            spriteBatch.Begin();

            Color targetColor = Color.Red;
            // Opacity is |sin t| + 0.3, so it swings between 0.3 and 1.3 once every π seconds. The
            // other passes use 6t, 4t or cos t, so each marker pulses at a different rate.
            spriteBatch.Draw(boxTex, redtarget.Bounds, targetColor * ((float)Math.Abs(Math.Sin(gameTime.TotalGameTime.TotalSeconds)) + 0.3f));

            spriteBatch.End();

            GraphicsDevice.SetRenderTarget(null);

            // A render target is a Texture2D, so it is assigned directly as the marker texture
            // that DrawSprite receives.
            redBoxTex = redtarget;

            GraphicsDevice.SetRenderTarget(redtargetPrime);
            GraphicsDevice.Clear(Color.Transparent);

            spriteBatch.Begin();

            targetColor = Color.Red;
            spriteBatch.Draw(targetBoxTex, redtargetPrime.Bounds, targetColor * ((float)Math.Abs(Math.Sin(gameTime.TotalGameTime.TotalSeconds * 6)) + 0.3f));

            spriteBatch.End();

            GraphicsDevice.SetRenderTarget(null);
            targetBoxPrime = redtargetPrime;

            GraphicsDevice.SetRenderTarget(redtargetLock);
            GraphicsDevice.Clear(Color.Transparent);

            spriteBatch.Begin();

            targetColor = Color.Yellow;
            spriteBatch.Draw(targetBoxTex, redtargetLock.Bounds, targetColor * ((float)Math.Abs(Math.Sin(gameTime.TotalGameTime.TotalSeconds * 4)) + 0.3f));

            spriteBatch.End();

            GraphicsDevice.SetRenderTarget(null);
            // This replaces the glow image loaded in LoadContent, so from the first match frame
            // on, targetBoxTexGlow is the yellow pulsing lock box.
            targetBoxTexGlow = redtargetLock;

            GraphicsDevice.SetRenderTarget(greentarget);
            GraphicsDevice.Clear(Color.Transparent);

            spriteBatch.Begin();

            targetColor = Color.Green;
            spriteBatch.Draw(boxTex, greentarget.Bounds, targetColor * ((float)Math.Abs(Math.Cos(gameTime.TotalGameTime.TotalSeconds)) + 0.3f));

            spriteBatch.End();

            GraphicsDevice.SetRenderTarget(null);

            greenBoxTex = greentarget;

            GraphicsDevice.SetRenderTarget(FminimapTarget);
            GraphicsDevice.Clear(Color.Transparent);
            spriteBatch.Begin();
            // Radar blips are laid out around the followed ship when spectating, or around the
            // local ship otherwise. The radar screen image is then drawn over them, tinted light
            // steel blue at half strength.
            DrawFMiniMap(globalHelpers.currentPlayer.followShip == null ? globalHelpers.currentPlayer : globalHelpers.currentPlayer.followShip.player, gameTime);
            Color minimapColor = (Color.LightSteelBlue * 0.5f);
            spriteBatch.Draw(radarScreen, FminimapTarget.Bounds, minimapColor);
            spriteBatch.End();

            GraphicsDevice.SetRenderTarget(null);
            fMinimapTex = FminimapTarget;

            GraphicsDevice.SetRenderTarget(BminimapTarget);
            GraphicsDevice.Clear(Color.Transparent);
            spriteBatch.Begin();
            DrawBMiniMap(globalHelpers.currentPlayer.followShip == null ? globalHelpers.currentPlayer : globalHelpers.currentPlayer.followShip.player, gameTime);

            spriteBatch.Draw(radarScreen, BminimapTarget.Bounds, minimapColor);
            spriteBatch.End();

            GraphicsDevice.SetRenderTarget(null);
            bMinimapTex = BminimapTarget;

            // After the offscreen passes, the depth and blend states are reset and the back buffer
            // is cleared again before the 3D scene is drawn.
            globalHelpers.graphics.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            globalHelpers.graphics.GraphicsDevice.BlendState = BlendState.Opaque;
            globalHelpers.graphics.GraphicsDevice.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.Black, 1.0f, 0);
            
            // The captured states are the Default depth and Opaque blend just set. They are
            // restored before the AI ships are drawn.
            var depthState = globalHelpers.graphics.GraphicsDevice.DepthStencilState;
            var blendState = globalHelpers.graphics.GraphicsDevice.BlendState;

            if(globalHelpers.currentPlayer.followShip != null)
            {
                // When spectating, the local player's camera is replaced by the followed player's,
                // so the sprite calls below project with that view.
                globalHelpers.currentPlayer.playerCamera = globalHelpers.currentPlayer.followShip.player.playerCamera;
                DrawPlayer(globalHelpers.currentPlayer.followShip.player, gameTime);
            }
            else
            {
                //Draw my own ship too
                DrawPlayer(globalHelpers.currentPlayer, gameTime);
            }

            // Particles are projected with the same camera as the rest of the scene.
            Particle3DSample.ParticleSystemManager.SetCamera(globalHelpers.currentPlayer.playerCamera.viewMatrix, globalHelpers.currentPlayer.playerCamera.projectionMatrix);

            spriteBatch.Begin();

            // Marker sizes are measured from the ship the view follows.
            Vector3 myPos = globalHelpers.currentPlayer.followShip == null ? globalHelpers.currentPlayer.ship.Position : globalHelpers.currentPlayer.followShip.Position;

            //Draw Enemy Ships
            foreach (NetworkGamer networkPlayer in globalHelpers.networkSession.AllGamers)
            {
                globalHelpers.graphics.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
                Player player = networkPlayer.Tag as Player;
                // Only active remote ships are drawn in this loop, since the viewed ship is drawn
                // by DrawPlayer. Their ship.Update also runs here, during Draw.
                if (player.ship.isActive && !networkPlayer.IsLocal)
                {
                    player.ship.Update(gameTime);
                    globalHelpers.graphics.GraphicsDevice.BlendState = BlendState.Opaque;
                    player.ship.Draw(player, globalHelpers.currentPlayer);
                    // Marker size grows with distance: tan 5° ≈ 0.0875, so at 1000 units the size
                    // is about 87.5. Below roughly 457 units, the floor of 40 applies.
                    float spriteSize = (float)Math.Tan(MathHelper.ToRadians(5.0f)) * (player.ship.Position - myPos).Length();//This is a rough approximation, but it tht errr in isn't disasterous
                    spriteSize = Math.Max(40, spriteSize);

                    // The followed ship gets no marker. The current target gets the target box, or
                    // the lock image while missileLock is set, two units larger. Other ships get a
                    // green box for teammates and a red one for enemies.
                    if (globalHelpers.currentPlayer.followShip != player.ship)
                    {
                        if (globalHelpers.currentPlayer.ship.TargetShip == player.ship)
                        {
                            DrawSprite(globalHelpers.currentPlayer, player.ship.Position, 
                                globalHelpers.currentPlayer.missileLock ? targetBoxTexGlow : targetBoxPrime, spriteSize + 2, true);
                        }
                        else
                        {
                            DrawSprite(globalHelpers.currentPlayer, player.ship.Position, 
                                globalHelpers.currentPlayer.team == player.team ? greenBoxTex : redBoxTex, spriteSize, true);
                        }
                    }
                }
            }

            spriteBatch.End();

            spriteBatch.Begin();
            // The minimap targets are drawn into the scaled bottom-left and bottom-right
            // rectangles set up in LoadContent.
            spriteBatch.Draw(fMinimapTex, MinimapBGRect, Color.White);
            spriteBatch.Draw(bMinimapTex, MinimapBGBRect, Color.White);
            spriteBatch.End();

            globalHelpers.graphics.GraphicsDevice.BlendState = blendState;

            globalHelpers.graphics.GraphicsDevice.DepthStencilState = depthState;
            
            // AI ships come from the first gameManager.NumAI slots of aiPlayers. They use the same
            // marker rules as remote humans, without the followed-ship check.
            for (int i = 0; i < globalHelpers.gameManager.NumAI; i++)
            {
                if (globalHelpers.aiPlayers[i] != null && globalHelpers.aiPlayers[i].ship.isActive)
                {
                    Player player = globalHelpers.aiPlayers[i];
                    player.ship.Draw(player, globalHelpers.currentPlayer);

                    float spriteSize = (float)Math.Tan(MathHelper.ToRadians(5.0f)) * (player.ship.Position - myPos).Length();//This is a rough approximation, but it tht errr in isn't disasterous
                    spriteSize = Math.Max(40, spriteSize);
                    if (globalHelpers.currentPlayer.ship.TargetShip == player.ship)
                    {
                        DrawSprite(globalHelpers.currentPlayer, player.ship.Position,
                            globalHelpers.currentPlayer.missileLock ? targetBoxTexGlow : targetBoxPrime, spriteSize + 2, true);
                    }
                    else
                    {
                        DrawSprite(globalHelpers.currentPlayer, player.ship.Position, 
                            globalHelpers.currentPlayer.team == player.team ? greenBoxTex : redBoxTex, spriteSize, true);
                    }
                }
            }
            // HUD overlays are drawn last: the health bar, then the help and score menus on top
            // when they are active.
            HealthBar.Draw(globalHelpers.currentPlayer.ship, spriteBatch);

            if (HelpMenu.Active)
            {
                HelpMenu.Render(spriteBatch);
            }

            if(ScoreMenu.Active)
            {
                ScoreMenu.Render(spriteBatch);
            }
        }

        /// <summary>
        /// Projects asteroids, remote human ships and AI ships that lie on the negative side of
        /// xPlane1 onto a 400×400 radar image centred at (200, 200). Asteroid blips are white and
        /// fade with distance. Ship blips are red for the other team and lime for the viewer's
        /// team.
        /// </summary>
        private void DrawFMiniMap(Player player, GameTime gameTime)
        {
            gs_swminMap.Reset();
            gs_swminMap.Start();
            globalHelpers.graphics.GraphicsDevice.BlendState = BlendState.Opaque;
            
            Ship ship = player.ship;
            // All three planes pass through the ship and are built from two of its rotated axes:
            // yPlane from (0,1,0) and (0,0,−1), xPlane1 from (0,1,0) and (−1,0,0), and xPlane2
            // from (−1,0,0) and (0,0,−1). Each signed distance below is therefore an offset along
            // the ship's remaining third axis.
            Plane yPlane = new Plane(ship.Position + Vector3.Transform(new Vector3(0, 1, 0), ship.Rotation), 
                ship.Position + Vector3.Transform(new Vector3(0, 0, -1), ship.Rotation), 
                ship.Position);
            Plane xPlane1 = new Plane(ship.Position + Vector3.Transform(new Vector3(0,1,0), ship.Rotation), 
                ship.Position + Vector3.Transform(new Vector3(-1, 0, 0), ship.Rotation), 
                ship.Position);
            Plane xPlane2 = new Plane(ship.Position + Vector3.Transform(new Vector3(-1, 0, 0), ship.Rotation), 
                ship.Position + Vector3.Transform(new Vector3(0, 0, -1), ship.Rotation), 
                ship.Position);

            //asteroids
            foreach (Asteroid temp in Asteroid.gs_asteroidList)
            {
                // The dot product with the unit normal, plus D, gives the signed distance of the
                // asteroid centre from each plane.
                float DistanceToZ = Vector3.Dot(Vector3.Normalize(xPlane1.Normal), temp.boundSph.Center) + xPlane1.D;
                float DistanceToY = Vector3.Dot(Vector3.Normalize(yPlane.Normal), temp.boundSph.Center) + yPlane.D;
                float DistanceToX = Vector3.Dot(Vector3.Normalize(xPlane2.Normal), temp.boundSph.Center) + xPlane2.D;

                // DistanceToZ is strictly negative inside this branch, so the divisions below
                // never divide by zero.
                if (DistanceToZ < 0)
                {
                    // Each coordinate is the angle off the axis in whole degrees, doubled and
                    // centred on 200. The int cast applies before the doubling: atan(−1) = −45°
                    // gives 110, and 44.9° gives 44, then 288. Because the angle stays within ±89,
                    // the coordinates stay within 22–378.
                    NextMinimapItem.X = (int)MathHelper.ToDegrees((float)Math.Atan(DistanceToY / DistanceToZ)) * 2 + 200;
                    NextMinimapItem.Y = (int)MathHelper.ToDegrees((float)Math.Atan(-DistanceToX / DistanceToZ)) * 2 + 200;
                    // Blips are kept inside a circle: the squared offset from the centre must be
                    // at most 180 × 190 = 34200. For example, (110, 200) gives 8100 and is drawn.
                    if ((NextMinimapItem.X - 200) * (NextMinimapItem.X - 200) +
                                (NextMinimapItem.Y - 200) * (NextMinimapItem.Y - 200) <= (190 - 10) * 190)
                    {
                        // Fades by squared distance, 1 − dist²/2,000,000, clamped to 0–1. At 1000
                        // units alpha is 0.5, and from about 1414 units on it is 0.
                        float alphaFac = 1f - MathHelper.Clamp((ship.Position - temp.boundSph.Center).LengthSquared() / 2000000f, 0f, 1f);

                        //Ensure item lies within minimap bounds
                        if (NextMinimapItem.X > 0 && NextMinimapItem.X < 400 && NextMinimapItem.Y > 0 && NextMinimapItem.Y < 400)
                        {
                            spriteBatch.Draw(radarBlip, NextMinimapItem, null, Color.White * alphaFac, 0, miniMapItemOrigin, SpriteEffects.None, 0f);
                        }
                    }
                }
            }

            //human players
            foreach (NetworkGamer networkPlayer in globalHelpers.networkSession.RemoteGamers)
            {
                // Remote gamers that have no Player attached yet are skipped.
                Player player1 = networkPlayer.Tag as Player;

                if (player1 == null)
                    continue;

                Ship temp = player1.ship;
                if(temp.isActive)
                {
                    float DistanceToZ = Vector3.Dot(Vector3.Normalize(xPlane1.Normal), temp.Position) + xPlane1.D;
                    float DistanceToY = Vector3.Dot(Vector3.Normalize(yPlane.Normal), temp.Position) + yPlane.D;
                    float DistanceToX = Vector3.Dot(Vector3.Normalize(xPlane2.Normal), temp.Position) + xPlane2.D;
                    if(DistanceToZ < 0)
                    {
                        NextMinimapItem.X = (int)MathHelper.ToDegrees((float)Math.Atan(DistanceToY / DistanceToZ)) * 2 + 200;
                        NextMinimapItem.Y = (int)MathHelper.ToDegrees((float)Math.Atan(-DistanceToX / DistanceToZ)) * 2 + 200;

                        if ((NextMinimapItem.X - 200) * (NextMinimapItem.X - 200) +
                                    (NextMinimapItem.Y - 200) * (NextMinimapItem.Y - 200) <= (190 - 10) * 190)
                        {
                            if (NextMinimapItem.X > 0 && NextMinimapItem.X < 400 && NextMinimapItem.Y > 0 && NextMinimapItem.Y < 400)
                            {
                                spriteBatch.Draw(radarBlip, NextMinimapItem, null, player1.team != player.team ? Color.Red : Color.Lime, 0, miniMapItemOrigin, SpriteEffects.None, 0f);
                            }
                        }
                    }
                }
            }

            //AI players
            foreach (Player aiPlayer in globalHelpers.aiPlayers)
            {
                if (aiPlayer != null)
                {
                    Ship ship1 = aiPlayer.ship;
                    if (ship1.isActive)
                    {
                        float DistanceToZ = Vector3.Dot(Vector3.Normalize(xPlane1.Normal), ship1.Position) + xPlane1.D;
                        float DistanceToY = Vector3.Dot(Vector3.Normalize(yPlane.Normal), ship1.Position) + yPlane.D;
                        float DistanceToX = Vector3.Dot(Vector3.Normalize(xPlane2.Normal), ship1.Position) + xPlane2.D;
                        if (DistanceToZ < 0)
                        {
                            NextMinimapItem.X = (int)MathHelper.ToDegrees((float)Math.Atan(DistanceToY / DistanceToZ)) * 2 + 200;
                            NextMinimapItem.Y = (int)MathHelper.ToDegrees((float)Math.Atan(-DistanceToX / DistanceToZ)) * 2 + 200;

                            if ((NextMinimapItem.X - 200) * (NextMinimapItem.X - 200) +
                                        (NextMinimapItem.Y - 200) * (NextMinimapItem.Y - 200) <= (190 - 10) * 190)
                            {
                                spriteBatch.Draw(radarBlip, NextMinimapItem, null, aiPlayer.team != player.team ? Color.Red : Color.Lime, 0, miniMapItemOrigin, SpriteEffects.None, 0f);
                            }
                        }
                    }
                }
            }
            // The shared rectangle goes back to the centre and blending is set back to Opaque for
            // the next pass.
            NextMinimapItem.X = 200;
            NextMinimapItem.Y = 200;
            globalHelpers.graphics.GraphicsDevice.BlendState = BlendState.Opaque;
            gs_swminMap.Stop();
        }

        /// <summary>
        /// Mirror of DrawFMiniMap for items on the positive side of xPlane1. The Y and X offsets
        /// swap signs inside atan, so the image is flipped. The circle limit is 180 × 180 = 32400,
        /// and blending is NonPremultiplied during the pass.
        /// </summary>
        private void DrawBMiniMap(Player player, GameTime gameTime)
        {
            gs_swminMap.Reset();
            gs_swminMap.Start();
            globalHelpers.graphics.GraphicsDevice.BlendState = BlendState.NonPremultiplied;

            Ship ship = player.ship;
            Plane yPlane = new Plane(ship.Position + Vector3.Transform(new Vector3(0, 1, 0), ship.Rotation),
                ship.Position + Vector3.Transform(new Vector3(0, 0, -1), ship.Rotation),
                ship.Position);
            Plane xPlane1 = new Plane(ship.Position + Vector3.Transform(new Vector3(0, 1, 0), ship.Rotation),
                ship.Position + Vector3.Transform(new Vector3(-1, 0, 0), ship.Rotation),
                ship.Position);
            Plane xPlane2 = new Plane(ship.Position + Vector3.Transform(new Vector3(-1, 0, 0), ship.Rotation),
                ship.Position + Vector3.Transform(new Vector3(0, 0, -1), ship.Rotation),
                ship.Position);

            //asteroids
            foreach (Asteroid temp in Asteroid.gs_asteroidList)
            {
                float DistanceToZ = Vector3.Dot(Vector3.Normalize(xPlane1.Normal), temp.boundSph.Center) + xPlane1.D;
                float DistanceToY = Vector3.Dot(Vector3.Normalize(yPlane.Normal), temp.boundSph.Center) + yPlane.D;
                float DistanceToX = Vector3.Dot(Vector3.Normalize(xPlane2.Normal), temp.boundSph.Center) + xPlane2.D;

                if(DistanceToZ > 0)
                {
                    NextMinimapItem.X = (int)MathHelper.ToDegrees((float)Math.Atan(-DistanceToY / DistanceToZ)) * 2 + 200;
                    NextMinimapItem.Y = (int)MathHelper.ToDegrees((float)Math.Atan(DistanceToX / DistanceToZ)) * 2 + 200;
                    if ((NextMinimapItem.X - 200) * (NextMinimapItem.X - 200) +
                                (NextMinimapItem.Y - 200) * (NextMinimapItem.Y - 200) <= (190 - 10) * (190 - 10))
                    {
                        float alphaFac = 1f - MathHelper.Clamp((ship.Position - temp.boundSph.Center).LengthSquared() / 2000000f, 0f, 1f);
                        if (NextMinimapItem.X > 0 && NextMinimapItem.X < 400 && NextMinimapItem.Y > 0 && NextMinimapItem.Y < 400)
                        {
                            spriteBatch.Draw(radarBlip, NextMinimapItem, null, Color.White * (alphaFac), 0, miniMapItemOrigin, SpriteEffects.None, 0f);
                        }
                    }
                }
                
            }

            //human players
            foreach (NetworkGamer networkPlayer in globalHelpers.networkSession.RemoteGamers)
            {
                Player player1 = networkPlayer.Tag as Player;
                Ship temp = player1.ship;
                if(temp.isActive)
                {
                    float DistanceToZ = Vector3.Dot(Vector3.Normalize(xPlane1.Normal), temp.Position) + xPlane1.D;
                    float DistanceToY = Vector3.Dot(Vector3.Normalize(yPlane.Normal), temp.Position) + yPlane.D;
                    float DistanceToX = Vector3.Dot(Vector3.Normalize(xPlane2.Normal), temp.Position) + xPlane2.D;
                    if(DistanceToZ > 0)
                    {
                        NextMinimapItem.X = (int)MathHelper.ToDegrees((float)Math.Atan(-DistanceToY / DistanceToZ)) * 2 + 200;
                        NextMinimapItem.Y = (int)MathHelper.ToDegrees((float)Math.Atan(DistanceToX / DistanceToZ)) * 2 + 200;

                        if ((NextMinimapItem.X - 200) * (NextMinimapItem.X - 200) +
                                    (NextMinimapItem.Y - 200) * (NextMinimapItem.Y - 200) <= (190 - 10) * (190 - 10))
                        {
                            if (NextMinimapItem.X > 0 && NextMinimapItem.X < 400 && NextMinimapItem.Y > 0 && NextMinimapItem.Y < 400)
                            {
                                spriteBatch.Draw(radarBlip, NextMinimapItem, null, player1.team != player.team ? Color.Red : Color.Lime, 0, miniMapItemOrigin, SpriteEffects.None, 0f);
                            }
                        }
                    }
                }
            }

            //AI players
            foreach (Player aiPlayer in globalHelpers.aiPlayers)
            {
                if (aiPlayer != null)
                {
                    Ship ship1 = aiPlayer.ship;
                    if(ship1.isActive)
                    {
                        float DistanceToZ = Vector3.Dot(Vector3.Normalize(xPlane1.Normal), ship1.Position) + xPlane1.D;
                        float DistanceToY = Vector3.Dot(Vector3.Normalize(yPlane.Normal), ship1.Position) + yPlane.D;
                        float DistanceToX = Vector3.Dot(Vector3.Normalize(xPlane2.Normal), ship1.Position) + xPlane2.D;
                        if (DistanceToZ > 0)
                        {
                            NextMinimapItem.X = (int)MathHelper.ToDegrees((float)Math.Atan(-DistanceToY / DistanceToZ)) * 2 + 200;
                            NextMinimapItem.Y = (int)MathHelper.ToDegrees((float)Math.Atan(DistanceToX / DistanceToZ)) * 2 + 200;

                            if ((NextMinimapItem.X - 200) * (NextMinimapItem.X - 200) +
                                        (NextMinimapItem.Y - 200) * (NextMinimapItem.Y - 200) <= (190 - 10) * (190 - 10))
                            {
                                spriteBatch.Draw(radarBlip, NextMinimapItem, null, aiPlayer.team != player.team ? Color.Red : Color.Lime, 0, miniMapItemOrigin, SpriteEffects.None, 0f);
                            }
                        }
                    }
                    
                }
            }
            NextMinimapItem.X = 200;
            NextMinimapItem.Y = 200;
            globalHelpers.graphics.GraphicsDevice.BlendState = BlendState.Opaque;
            gs_swminMap.Stop();
        }

        /// <summary>
        /// Renders the 3D scene from one player's camera. The camera follows the ship and the view
        /// frustum is refreshed from view × projection. Then the sky, asteroids, missiles and the
        /// ship with its sounds are drawn, plus an arrow pointing at the target when one is set.
        /// </summary>
        protected void DrawPlayer(Player player, GameTime gameTime)
        {
            player.playerCamera.Update(player.ship);

            globalHelpers.ViewFrustrum.Matrix = player.playerCamera.viewMatrix * player.playerCamera.projectionMatrix;
            SkySphere.SkySphere.Draw(player);
            Asteroid.DrawAsteroids(player, gameTime);

            Missile.DrawMissles(player);

            globalHelpers.graphics.GraphicsDevice.BlendState = BlendState.Opaque;

            if (player.ship.isActive)
            {
                player.ship.PlaySounds();
                player.ship.Draw(player, player);
            }

            if (player.ship.TargetShip != null)
            {
                //calculates sprite position
                Vector3 upVector = Vector3.Transform(Vector3.Up, player.ship.Rotation);

                // A look-at view from the ship to its target, inverted by conjugating its
                // rotation, gives an orientation whose forward axis points at the target.
                Matrix viewAtTarget = Matrix.CreateLookAt(player.ship.Position, player.ship.TargetShip.Position, upVector);
                Quaternion spritePosition = Quaternion.CreateFromRotationMatrix(viewAtTarget);
                spritePosition.Conjugate();

                // The arrow is shrunk to 1% scale, placed 20 units from the ship along that
                // forward axis, and oriented with the same left and up axes.
                Matrix worldRotation = Matrix.CreateScale(0.01f) *
                Matrix.CreateWorld(player.ship.Position + Vector3.Transform(Vector3.Forward, spritePosition) * 20, Vector3.Transform(Vector3.Left, spritePosition), Vector3.Transform(Vector3.Up, spritePosition));

                DrawModel(arrowModel, worldRotation, player);
            }
        }

        /// <summary>
        /// Draws one textured marker at a world position through the shared effect's PointSprites
        /// technique, with depth testing off when drawOnTop is set. It then restores the Textured
        /// technique, Opaque blending and Default depth.
        /// </summary>
        public void DrawSprite(Player player, Vector3 position, Texture2D spriteTex, float scale, bool drawOnTop)
        {
            //This could be a significant bottleneck, moving this piece of code elsewhere would not be a terrible idea

            VertexPositionTexture[] pointList = new VertexPositionTexture[6];

            // All six vertices share one position and differ only in texture coordinates, forming
            // two triangles over the corners (1,1),(0,0),(1,0) and (1,1),(0,1),(0,0). The quad's
            // size therefore has to come from the effect, which receives the camera up vector and
            // xPointSpriteSize.
            int index = 0;
            Vector3 pos = position;

            //Center
            pointList[index++] = new VertexPositionTexture(pos, new Vector2(1, 1));
            pointList[index++] = new VertexPositionTexture(pos, new Vector2(0, 0));
            pointList[index++] = new VertexPositionTexture(pos, new Vector2(1, 0));

            pointList[index++] = new VertexPositionTexture(pos, new Vector2(1, 1));
            pointList[index++] = new VertexPositionTexture(pos, new Vector2(0, 1));
            pointList[index++] = new VertexPositionTexture(pos, new Vector2(0, 0));

            globalHelpers.effect.CurrentTechnique = globalHelpers.effect.Techniques["PointSprites"];

            globalHelpers.effect.Parameters["xWorld"].SetValue(Matrix.Identity);
            globalHelpers.effect.Parameters["xProjection"].SetValue(player.playerCamera.projectionMatrix);
            globalHelpers.effect.Parameters["xView"].SetValue(player.playerCamera.viewMatrix);
            globalHelpers.effect.Parameters["xCamPos"].SetValue(player.playerCamera.position);
            globalHelpers.effect.Parameters["xTexture"].SetValue(spriteTex);
            globalHelpers.effect.Parameters["xCamUp"].SetValue(player.playerCamera.camUp);
            globalHelpers.effect.Parameters["xPointSpriteSize"].SetValue(scale);
            globalHelpers.effect.Parameters["xEnableLighting"].SetValue(true);

            if (drawOnTop)//for targeting appears to need to b off
                globalHelpers.graphics.GraphicsDevice.DepthStencilState = DepthStencilState.None;
            else
                globalHelpers.graphics.GraphicsDevice.DepthStencilState = DepthStencilState.Default;

            // NonPremultiplied blending lets the marker textures' alpha, including the pulsing
            // factors from DrawGame, show through.
            globalHelpers.graphics.GraphicsDevice.BlendState = BlendState.NonPremultiplied;

            foreach (EffectPass pass in globalHelpers.effect.CurrentTechnique.Passes)
            {
                pass.Apply();

                globalHelpers.graphics.GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleList, pointList, 0, 2);
            }

            globalHelpers.effect.CurrentTechnique = globalHelpers.effect.Techniques["Textured"];
            globalHelpers.graphics.GraphicsDevice.BlendState = BlendState.Opaque;
            globalHelpers.graphics.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
        }

        /// <summary>
        /// Draws a model whose meshes use BasicEffect. Each mesh's absolute bone transform is
        /// combined with the given world matrix and the player's camera.
        /// </summary>
        private void DrawModel(Model model, Matrix worldMatrix, Player player)
        {
            Matrix[] modelTransforms = new Matrix[model.Bones.Count];
            model.CopyAbsoluteBoneTransformsTo(modelTransforms);

            foreach (ModelMesh mesh in model.Meshes)
            {
                foreach (BasicEffect effect in mesh.Effects)
                {
                    effect.EnableDefaultLighting();
                    effect.World = modelTransforms[mesh.ParentBone.Index] * worldMatrix;
                    effect.View = player.playerCamera.viewMatrix;
                    effect.Projection = player.playerCamera.projectionMatrix;
                    effect.Alpha = 1.0f;
                    effect.SpecularPower = 10;
                    effect.AmbientLightColor = new Vector3(1, 1, 1);
                }
                mesh.Draw();
            }
        }

        /// <summary>
        /// Lowers the volume by 0.01 per call and returns true once playback is silent. Below 0.1
        /// volume, or when already stopped, playback is stopped and currentSong cleared. Starting
        /// from 0.5, this takes about 42 calls.
        /// </summary>
        bool FadeMusicOut()
        {
            if(MediaPlayer.Volume < 0.1f || MediaPlayer.State == MediaState.Stopped)
            {
                MediaPlayer.Stop();
                currentSong = null;
                return true;
            }
            else if(MediaPlayer.Volume - 0.01 > 0)
            {
                MediaPlayer.Volume -= 0.01f;
            }
            return false;
        }

        /// <summary>
        /// Returns true only when a song has been timed for more than half a second since
        /// musicStart and is within five seconds of its end. The first call only records
        /// musicStart. For example, a 180 s song returns true once PlayPosition passes 175 s.
        /// </summary>
        bool MusicAlmostDone(GameTime gameTime)
        {
            if(musicStart == 0)
            {
                musicStart = gameTime.TotalGameTime.TotalSeconds;
                return false;
            }
            else if(musicStart + 0.5 > gameTime.TotalGameTime.TotalSeconds)
            {
                return false;
            }
            else if(currentSong == null)
            {
                return false;
            }
            else if(MediaPlayer.State == MediaState.Stopped)
            {
                return false;
            }
            else
            {
                if(MediaPlayer.PlayPosition.Add(TimeSpan.FromSeconds(5)) > currentSong.Duration)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Starts a song in stages. With no current song, it records the song and stops playback.
        /// It then waits until half a second has passed since musicStart; if the player is stopped
        /// or paused, it starts the song at 0.5 volume and restarts the timer. On other calls it
        /// raises the volume by 0.002 up to 0.5, which takes 200 calls from 0.1.
        /// </summary>
        bool FadeMusicIn(Song song, GameTime gameTime)
        {
            if(currentSong == null)
            {
                currentSong = song;
                MediaPlayer.Stop();
                return false;
            }
            // A musicStart of zero means the timer is unset, so this call only records the time.
            if (musicStart == 0)
            {
                musicStart = gameTime.TotalGameTime.TotalSeconds;
                return false;
            }
            else if (musicStart + 0.5 < gameTime.TotalGameTime.TotalSeconds)
            {
                if (MediaPlayer.State == MediaState.Stopped ||
                    MediaPlayer.State == MediaState.Paused)
                {
                    MediaPlayer.Play(song);
                    MediaPlayer.Volume = 0.5f;
                    currentSong = song;
                    musicStart = gameTime.TotalGameTime.TotalSeconds;
                    return true;
                }
            }

            if (MediaPlayer.Volume < 0.5)
            {
                MediaPlayer.Volume += 0.002f;
            }
            return false;
        }
    }
}
