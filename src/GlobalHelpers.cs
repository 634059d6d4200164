/*
 * Holds game-wide state shared through a static reference: fonts, sounds, textures, effects,
 * lighting values, input states, the network session and the lists of ships and AI players. The
 * constructor stores the instance in gs_globalHelpers, while the methods reach their data through
 * Game1.globalHelpers. IsPressed combines the stored keyboard and gamepad states. FindPlayerByID
 * maps an id either to a networked gamer's Player or to an AI Player, and creates AI players on
 * demand.
 */
using System;
using System.Collections.Generic;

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
    // Besides the game itself, we provide a helper class for miscellaneous tasks
    public class GlobalHelpers
    {
        public Game1 THEGAME;
        /// <summary>
        /// This one sentinel object is handed back by every failed lookup, and each call resets its
        /// playerId to -1, so callers recognise a failure by playerId == -1 rather than by null.
        /// </summary>
        private Player returnPlayer = new Player(); // For the sake of failed FindPlayerByID calls

        // Fonts
        public SpriteFont gameFont;
        public SpriteFont gameFontScore;
        public SpriteFont gameFontScoreBold;
        public SpriteFont gameFontBold;
        public SpriteFont gameFontBig;
        
        public GraphicsDeviceManager graphics;

        public Player currentPlayer;
        public PlayerIndex currentPlayerController;
        public bool foundPlayerController = false;
        public KeyboardState currentKeyboardState;
        public GamePadState currentGamePadState;
        public KeyboardState lastKeyboardState;
        public GamePadState lastGamePadState;
        public NetworkSession networkSession;
        public bool UpdateStateRequested = false;
        public bool RequestingStateUpdate = false;
        public ContentManager Content;
        public ServerClass m_serverClass = new ServerClass();
        public GameManager gameManager = new GameManager();
        public int localBullets = 0;
        public bool localFireMissile = false;
        /// <summary>
        /// Player.Initilialize increments this before assigning it, so the first AI player gets
        /// 257. Ids of 256 and above take the AI path in FindPlayerByID.
        /// </summary>
        public int lastId = 256;
        public Effect effect;
        public Effect normalMapEffect;
        public Effect pointLightEffect;
        public float aspectRatio;
        public bool invertY = true;

        // Sounds
        public SoundEffect soundEngine;
        public SoundEffectInstance soundEngineInstance;
        public SoundEffectInstance soundBulletInstance;
        public SoundEffect soundHyperspaceActivation;
        public SoundEffect soundExplosion2;
        public SoundEffect soundExplosion3;
        public SoundEffect soundWeaponsFire;
        public SoundEffect soundGun1;
        public SoundEffect soundGun2;
        public int bulletSoundCount = 0;

        // Lobby textures
        public Texture2D gameLobbyBase;
        public Texture2D readyActiveUnselected;
        public Texture2D readyActiveSelected;
        public Texture2D readyInactiveSelected;
        public Texture2D readyInactiveUnselected;
        public Texture2D leaveActiveSelected;
        public Texture2D leaveActiveUnselected;
        public Texture2D leaveInactiveSelected;
        public Texture2D leaveInactiveUnselected;

        public bool showCredits = false;
        public Texture2D creditsScreen;
        public BoundingFrustum ViewFrustrum = new BoundingFrustum(Matrix.Identity);

        /// <summary>
        /// Set by the constructor, so the most recently constructed instance is the one held here.
        /// </summary>
        public static GlobalHelpers gs_globalHelpers;

        // Background music
        public Song titleMusic;
        
        public bool titlePlaying = false;

        /// <summary>
        /// One Random instance is shared by AI steering, target jitter and spawn rolls.
        /// </summary>
        public System.Random random = new System.Random();

        public List<int> updateBullets = new List<int>();
        public List<int> updateMissiles = new List<int>();

        // InGame light data
        public List<Ship> shipList = new List<Ship>();
        /// <summary>
        /// FindPlayerByID fills this array front to back, and its search stops at the first null
        /// slot.
        /// </summary>
        public Player[] aiPlayers = new Player[GameConstants.NumAI];
        public Vector3 m_worldLightSun;
        public Vector4 m_worldLightSunColor;
        public Vector3 m_worldLightCluster;
        public Vector4 m_worldLightClusterColor;
        public Vector3 m_worldRedLightCluster;
        public Vector4 m_worldRedLightClusterColor;
        public Vector4 m_worldAmbientColor;
        public Vector4 m_cometGlow;
        public Light[] m_engineLights = new Light[16];
        public int m_engineLightCount;

        public int score = 0; // For CTFMayhem


        // The constructor takes as input a particular game
        public GlobalHelpers(Game1 game)
        {
            gs_globalHelpers = this;
            THEGAME = game;
        }

        public PacketWriter packetWriter = new PacketWriter();
        public PacketReader packetReader = new PacketReader();

        // Tells whether or not the player pressed a keyboard key or a controller button
        public bool IsPressed(Buttons button, Keys key)
        {
            // True for as long as either input is held, read from the states last stored on the
            // shared helper rather than from a fresh poll, so it does not tell a new press from a
            // held one.
            return (Game1.globalHelpers.currentKeyboardState.IsKeyDown(key) || Game1.globalHelpers.currentGamePadState.IsButtonDown(button));
        }

        // Finds a player by his network ID (if possible) or by a computer ID (if the player is an AI player)
        public Player FindPlayerByID(int playerId)
        {
            NetworkGamer gamer;
            
            // Only ids below 256 are looked up among the session's gamers, cast to the byte that
            // FindGamerById takes; larger ids go straight to the AI search.
            if (playerId < 256)
            {
                gamer = Game1.globalHelpers.networkSession.FindGamerById((byte)playerId);
            }
            else
            {
                gamer = null;
            }
            
            // Starting from the sentinel with playerId -1 means any value a caller wrote into it
            // earlier does not carry over.
            Player p = (returnPlayer);
            p.playerId = -1;
            
            if (gamer != null)
            {
                // A networked gamer's Player object is kept in its Tag.
                p = (gamer.Tag as Player);
            }
            else if (gamer == null)
            {
                //Linear search for the player with the Id
                int nextFreeIndex = -1;
                int currentIndex = 0;
                bool playerExists = false;
                // An id below 256 with no matching gamer also reaches this search. The loop stops
                // at the first null slot and remembers it as the place for a new player, so it
                // relies on the array being filled without gaps.
                foreach (Player player in Game1.globalHelpers.aiPlayers)
                {
                    if (player == null)
                    {
                        nextFreeIndex = currentIndex;
                        break;
                    }
                    else if (player.playerId == playerId)
                    {
                        p = player;
                        playerExists = true; 
                        break;
                    }
                    currentIndex++;
                }

                // An unknown AI id creates a new AI player in the first empty slot, under the
                // requested id so that later lookups find it. When all 16 slots are full, the -1
                // sentinel is returned.
                if (!playerExists && nextFreeIndex >= 0)
                {
                    Game1.globalHelpers.aiPlayers[nextFreeIndex] = new Player();
                    // Initilialize with a null gamer advances lastId and assigns that value. The
                    // next line replaces it with the requested id, but lastId has still moved on
                    // by one.
                    Game1.globalHelpers.aiPlayers[nextFreeIndex].Initilialize(null);
                    Game1.globalHelpers.aiPlayers[nextFreeIndex].playerId = playerId;
                    p = Game1.globalHelpers.aiPlayers[nextFreeIndex];
                }
            }
            return p;
        }
    }
}
