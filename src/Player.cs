/*
 * Represents one participant, human or AI, that owns a Ship and a Camera. Initilialize must run
 * first, since it creates both and places the ship. MakeAI then builds a state machine whose
 * transitions read flags on the ship and whose state actions steer it, and marks the player as AI.
 * Each frame, Update refreshes the ship's collision rays and sphere, advances the machine and runs
 * the current state's action, while UpdateInput serves human players. FindSpawnPoint is shared by
 * initial placement, AI respawn and human respawn requests.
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
    // A class representing a player in the game
    public class Player
    {
        /// <summary>
        /// The previous gamepad and keyboard states are kept between UpdateInput calls, so presses
        /// are acted on only on the frame they begin.
        /// </summary>
        private GamePadState lastState;
        private KeyboardState lastKeyboardState;

        public int playerId; // Uniquely identifies the player
        public Texture2D picture; // gamerpic of player
        public string playerName;
        
        public Vector2 scorePosition = new Vector2(100, 50);

        public Camera playerCamera; // Player gets control of a camera

        public bool isAI = false; // If the player is not human

        /// <summary>
        /// Built only in MakeAI; Update reaches it only after MakeAI has set isAI.
        /// </summary>
        private StateMachine<Action<GameTime>> stateMachine;

        /// <summary>
        /// EnterDead sets this, and the first Dead call clears it after recording deadTime.
        /// </summary>
        public bool justDied = false; // has just died - for respawn purpose
        /// <summary>
        /// Whole seconds of game time, truncated from TotalGameTime.
        /// </summary>
        public long deadTime; // Time when the player died

        public int score = 0;

        public bool missileLock = false; // whether or not a missile target has been locked by player
        public bool bulletLock = false; // whether or not bullet target has been locked by player

        /// <summary>
        /// UpdateInput clears this when Enter switches the camera mode.
        /// </summary>
        public Ship followShip; // For the sake of the HUD
        public Ship ship; // every player has a ship

        /// <summary>
        /// Parity picks the spawn side in FindSpawnPoint: even teams spawn at negative X, odd teams
        /// at positive X. AI target choice also compares this value.
        /// </summary>
        public int team;

        private static int nextTeam = 0;

        public int kills;
        /// <summary>
        /// FindSpawnPoint only places the ship while deaths is at most numSpawns.
        /// </summary>
        public int deaths;

        public Player()
        {
        }     

        public void Initilialize(NetworkGamer gamer)
        {
            // A name already set is kept, and a null gamer leaves the name as it was.
            if (gamer != null && playerName == null)
            {
                playerName = gamer.Gamertag;
            }
            // Ship and camera must exist before FindSpawnPoint below, which writes to both.
            ship = new Ship(0, this);
            playerCamera = new Camera();
            playerCamera.ResetCamera(Game1.globalHelpers.aspectRatio);
           
            if (gamer != null) // So AI players will get proper Ids
            {
                playerId = gamer.Id; // might be useful in updating player's score
            }
            else // Only possible if gamer is null, which means it's an AI player
            {
                // Incrementing before assigning keeps AI ids at 257 and above, outside the byte
                // range that FindPlayerByID sends to the network session.
                Game1.globalHelpers.lastId++;
                playerId = Game1.globalHelpers.lastId;
            }
            FindSpawnPoint();
        }

        /// <summary>
        /// The speed that Attack eases towards. It starts at the maximum and is re-rolled each time
        /// attack is entered.
        /// </summary>
        private float maxAISpeed = GameConstants.MaxVelocity;

        // Creates the Finite State Machine
        public void MakeAI()
        {
            // Each state pairs a name with the per-frame action stored as its Tag, plus optional
            // enter and exit callbacks.
            var idle = new State<Action<GameTime>>("idle", Idle);
            var chase = new State<Action<GameTime>>("chase", Chase);
            var attack = new State<Action<GameTime>>("attack", Attack, EnterAttack);
            var evade = new State<Action<GameTime>>("evade", Evade, EnterEvade);
            var dead = new State<Action<GameTime>>("dead", Dead, EnterDead, ExitDead);
            var follow = new State<Action<GameTime>>("follow", Follow);
            var patrol = new State<Action<GameTime>>("patroling", Patrol, EnterPatrol, ExitPatrol);

            // From any state -> dead
            idle.AddTransition(dead, () => !ship.isActive);
            chase.AddTransition(dead, () => !ship.isActive);
            attack.AddTransition(dead, () => !ship.isActive);
            evade.AddTransition(dead, () => !ship.isActive);
            patrol.AddTransition(dead, () => !ship.isActive);
            follow.AddTransition(dead, () => !ship.isActive);
            
            // When in dead state and the ship is allowed to respawn
            dead.AddTransition(idle, () => ship.respawn);

            // Evade states
            idle.AddTransition(evade, () => ship.willCollide);
            chase.AddTransition(evade, () => ship.willCollide);
            attack.AddTransition(evade, () => ship.willCollide);
            patrol.AddTransition(evade, () => ship.willCollide);
            follow.AddTransition(evade, () => ship.willCollide);

            evade.AddTransition(idle, () => !ship.willCollide);

            // Idle clears TargetShip at the start of its action, so with nothing found it moves on
            // to patrol. A same-team target also sends it to patrol, and only an active enemy
            // leads to chase.
            idle.AddTransition(patrol, () => ship.TargetShip==null);
            patrol.AddTransition(chase, () => ship.TargetShip !=null && ship.TargetShip.isActive && ship.TargetShip.player.team != team);
            attack.AddTransition(idle, () => ship.TargetShip == null);

            idle.AddTransition(chase, () => (ship.TargetShip != null && ship.TargetShip.isActive && ship.TargetShip.player.team != team));
            idle.AddTransition(patrol, () => (ship.TargetShip != null && ship.TargetShip.isActive && ship.TargetShip.player.team == team));

            follow.AddTransition(chase, () => ship.TargetShip != null && ship.TargetShip.isActive && ship.TargetShip.player.team != team);
            chase.AddTransition(idle, () => ship.TargetShip == null);
            // 250 * 200 = 50000 is a squared distance, about 224 units. Chase becomes attack
            // inside it, and attack returns to chase beyond it.
            chase.AddTransition(attack, () => (ship.Position - ship.TargetShip.Position).LengthSquared() < 250 * 200);
            attack.AddTransition(chase, () => (ship.Position - ship.TargetShip.Position).LengthSquared() > 250 * 200);
            
            stateMachine = new StateMachine<Action<GameTime>>(idle);

            // Placing the ship again here means MakeAI needs Initilialize to have run. Setting
            // isAI afterwards lets Update drive this player.
            FindSpawnPoint();

            isAI = true;
            
        }

        public void Follow(GameTime gameTime)
        {
        }

        /// <summary>
        /// Rolls a top speed between 75% and 100% of MaxVelocity. A roll of 0.4 gives MaxVelocity -
        /// 0.1 * MaxVelocity = 0.9 * MaxVelocity.
        /// </summary>
        public void EnterAttack()
        {
            maxAISpeed = (float)(GameConstants.MaxVelocity - (Game1.globalHelpers.random.NextDouble() * GameConstants.MaxVelocity / 4));
        }

        public void EnterPatrol()
        {
            // The ship counts as leader only between entering and leaving patrol.
            ship.isleader = true;
        }

        public void ExitPatrol()
        {
            ship.isleader = false;
        }

        // AI patrolling - picks a random position in the nebula and goes towards it
        public void Patrol(GameTime gameTime)
        {
            // Within sqrt(20000), about 141 units, the waypoint counts as reached and is cleared.
            // Vector3.Zero serves as the "no waypoint" marker, so a fresh one is rolled below.
            if ((ship.Position - ship.targetPosition).LengthSquared() < 20000f)
            {
                ship.targetPosition = Vector3.Zero;
            }
            if (ship.targetPosition == Vector3.Zero)
            {
                // Each component lies in [-500, 500).
                ship.targetPosition = new Vector3(
                    (float)(Game1.globalHelpers.random.NextDouble() * 1000) - 500,
                    (float)(Game1.globalHelpers.random.NextDouble() * 1000) - 500,
                    (float)(Game1.globalHelpers.random.NextDouble() * 1000) - 500);
            }
            // Speed grows by 4 per frame and is clamped to MaxVelocity at the end of Update.
            ship.Speed += 4f;

            // Chase and Attack use the same 0.01 factor; Evade uses 0.3 and FindSpawnPoint 1f.
            ship.PointTowardsVector3(ship.targetPosition, 0.01f);

            // closestDistance spans both loops, so an AI ship replaces a human target only when it
            // is nearer. TargetShip is not cleared first, so an earlier target stays if nothing is
            // in range. Team is ignored here; the transitions decide whether a target is chased.
            double closestDistance = double.MaxValue;

            foreach (NetworkGamer gamer in Game1.globalHelpers.networkSession.AllGamers)
            {
                Player p = (gamer.Tag as Player);
                double squaredShipDistance = (p.ship.Position - ship.Position).LengthSquared();
                // Human ships count within sqrt(80000), about 283 units; AI ships below use 70000,
                // about 265 units.
                if (squaredShipDistance < 80000 && squaredShipDistance < closestDistance && p.ship.isActive)
                {
                    ship.TargetShip = p.ship;
                    closestDistance = squaredShipDistance;
                }
            }

            foreach (Player p in Game1.globalHelpers.aiPlayers)
            {
                if (p != this)
                {
                    double squaredShipDistance = (p.ship.Position - ship.Position).LengthSquared();
                    if (squaredShipDistance < 70000 && squaredShipDistance < closestDistance && p.ship.isActive)
                    {
                        ship.TargetShip = p.ship;
                        closestDistance = squaredShipDistance;
                    }
                }
            }
        }

        // Behaviour for attacking - circling (roughly) the player
        public void Attack(GameTime gameTime)
        {
            if(ship.TargetShip == null || !ship.TargetShip.isActive)
            {
                // Clearing the target lets the attack-to-idle transition fire on the next update.
                ship.TargetShip = null;
                return;
            }
            // A difficulty string that matches none of the cases keeps 10, the same as High.
            float offsetDist = 10;
            switch (Game1.globalHelpers.gameManager.difficulty)
            {
                case "Low":
                    offsetDist = 100;
                    break;
                case "Medium":
                    offsetDist = 30;
                    break;
                case "High":
                    offsetDist = 10;
                    break;               
            }            

            // Moves 1% of the remaining gap towards maxAISpeed each frame.
            ship.Speed = MathHelper.Lerp(ship.Speed, maxAISpeed, 0.01f);
            // The aim point jitters around the target: x in [0, 2*offsetDist), y and z in
            // [-offsetDist, offsetDist), rotated into this ship's frame. With Medium (30), x runs
            // from 0 to 60 and y and z from -30 to 30.
            Vector3 target = ship.TargetShip.Position + Vector3.Transform(new Vector3((float) (Game1.globalHelpers.random.NextDouble() * offsetDist*2), (float)(Game1.globalHelpers.random.NextDouble()*offsetDist*2) - offsetDist, (float)(Game1.globalHelpers.random.NextDouble()*offsetDist*2) - offsetDist), ship.Rotation);
            // Steering is skipped when the ship already sits on the aim point, where there is no
            // direction to turn to.
            if (ship.Position == target)
            {
                return;
            }

            ship.PointTowardsVector3(target, 0.01f);
            float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
            // A bullet goes out on every frame that bulletLock is set after this call, with dt
            // passed along.
            ship.GetAIBulletLock();
            if (bulletLock)
            {
                Bullet.AddBulletServer(this, dt);
            }

            // Missile -every 10 seconds
            if (secondsSinceLastMissile + 10 < gameTime.TotalGameTime.TotalSeconds && missileLock)
            {
                Missile.AddMissileServer(this, ship.TargetShip);
                // Stored as whole seconds: a missile at 12.7 s stores 12, so the next can fire
                // once total time exceeds 22 s. Chase reads and writes the same field.
                secondsSinceLastMissile = (long)gameTime.TotalGameTime.TotalSeconds;
            }
        }

        // Entering into dead state after having been destroyed
        public void Dead(GameTime gameTime)
        {
            if (justDied == true)
            {
                
                // The first call after EnterDead records the time of death.
                deadTime = (long)gameTime.TotalGameTime.TotalSeconds;
                justDied = false;
            }

            // Respawn is allowed once more than 5 whole seconds have passed. Dying at 100.3 s
            // gives deadTime 100, and 105 < 106 holds from 106.0 s. Setting respawn triggers the
            // dead-to-idle transition.
            if (deadTime + 5 < (long)gameTime.TotalGameTime.TotalSeconds) // Respawn
            {
                ship.respawn = true;
                ship.TargetShip = null;
            }
        }

        // Marks the player as just died
        public void EnterDead()
        {
            justDied = true;
            // Clearing respawn stops the dead-to-idle transition from firing straight away.
            ship.respawn = false;
        }

        public void ExitDead()
        {
            // Leaving dead places the ship again. When respawns are used up, FindSpawnPoint
            // returns false, which leaves respawn false and the ship where it was.
            ship.respawn = FindSpawnPoint();
        }

        // Finds a respawn point away from other ships
        private bool FindSpawnPoint()
        {
            // Allows numSpawns + 1 placements, counted by deaths: with numSpawns 2, deaths of 0, 1
            // and 2 still spawn. Otherwise nothing on the ship changes and false is returned.
            if (deaths < Game1.globalHelpers.gameManager.numSpawns + 1)
            {
                // X magnitude lies in [1000, 2000), negative for even teams and positive for odd;
                // Y and Z lie in [-2000, 2000).
                ship.Position = new Vector3((((float)Game1.globalHelpers.random.NextDouble() * 1000) + 1000) * ((team % 2==0)?-1:1),
                    ((float)Game1.globalHelpers.random.NextDouble() * 4000) - 2000,
                    ((float)Game1.globalHelpers.random.NextDouble() * 4000) - 2000);
                // Rerolls until the point is at least 1500 units from the origin.
                while (ship.Position.LengthSquared() < 1500 * 1500)
                {
                    ship.Position = new Vector3((((float)Game1.globalHelpers.random.NextDouble() * 1000) + 1000) * ((team % 2 == 0) ? -1 : 1),
                    ((float)Game1.globalHelpers.random.NextDouble() * 4000) - 2000,
                    ((float)Game1.globalHelpers.random.NextDouble() * 4000) - 2000);
                }
                // ServerPosition is kept equal to the new Position.
                ship.ServerPosition = ship.Position;
                // A factor of 1f faces the ship at the origin, and the camera then copies that
                // rotation.
                ship.PointTowardsVector3(Vector3.Zero, 1f);

                playerCamera.cameraRotation = ship.Rotation;
                ship.isActive = true;
                ship.respawn = true;
                ship.hitpoints = 30f;
                return true;
            }
            return false;
        }

        // Evasion - heads towards an evasion point
        public void Evade(GameTime gameTime)
        {
            ship.Speed += 4f;
            ship.PointTowardsVector3(ship.evadePos, 0.3f);

            // Within sqrt(4000), about 63 units, of the evade point, a new point is rolled with
            // the same formula as EnterEvade.
            if ((ship.Position - ship.evadePos).LengthSquared() < 4000f)
            {
                ship.evadePos = ship.Position + Vector3.Transform(new Vector3((float)(-1 - Game1.globalHelpers.random.NextDouble()) * 10 * 40, (float)(0.5 - Game1.globalHelpers.random.NextDouble()) * 10 * 80, (float)(0.5 - Game1.globalHelpers.random.NextDouble()) * 10 * 80), ship.Rotation);
            }
            // Cleared every frame, so evade ends on the next update unless willCollide is raised
            // again before then.
            ship.willCollide = false;
        }

        // Evasion
        public void EnterEvade()
        {
            // The local offset has x in (-800, -400], which lies to the ship's left since
            // Vector3.Left is -X, and y and z in (-400, 400]. It is rotated by ship.Rotation and
            // added to the position.
            ship.evadePos = ship.Position + Vector3.Transform(new Vector3((float)(-1 - Game1.globalHelpers.random.NextDouble()) * 10 * 40, (float)(0.5 - Game1.globalHelpers.random.NextDouble()) * 10 * 80, (float)(0.5 - Game1.globalHelpers.random.NextDouble()) * 10 * 80), ship.Rotation);
        }


        // Chase behaviour - hot on your heels
        public void Chase(GameTime gameTime)
        {
            ship.Speed += 4f;
            Vector3 target = ship.TargetShip.Position;
            if (ship.Position == target)
            {
                return;
            }

            ship.PointTowardsVector3(target, 0.01f);

            // Missile - Every 10 seconds
            if (secondsSinceLastMissile + 10 < gameTime.TotalGameTime.TotalSeconds && missileLock)
            {
                Missile.AddMissileServer(this, ship.TargetShip);
                secondsSinceLastMissile = (long)gameTime.TotalGameTime.TotalSeconds;
            }

            // Beyond sqrt(100000), about 316 units, the target is dropped, and the chase-to-idle
            // transition picks that up.
            if (Vector3.DistanceSquared(target, ship.Position) > 100000f)
            {
                ship.TargetShip = null;
            }
        }

        // AI looking for trouble
        public void Idle(GameTime gameTime)
        {  
            // Cleared first, so the idle-to-patrol transition fires when no ship qualifies.
            ship.TargetShip = null;
            double closestDistance = double.MaxValue;
            foreach (NetworkGamer gamer in Game1.globalHelpers.networkSession.AllGamers)
            {
                Player p = gamer.Tag as Player;
                double squaredShipDistance = (p.ship.Position - ship.Position).LengthSquared();
                // Only active enemy-team ships within sqrt(800000), about 894 units, qualify. The
                // nearest across humans and AI wins because closestDistance spans both loops.
                if (squaredShipDistance < 800000 && squaredShipDistance < closestDistance && p.ship.isActive && p.team != this.team)
                {
                    ship.TargetShip = p.ship;
                    closestDistance = squaredShipDistance;
                }
            }

            foreach (Player p in Game1.globalHelpers.aiPlayers)
            {
                if (p != this)
                {
                    double squaredShipDistance = (p.ship.Position - ship.Position).LengthSquared();
                    if (squaredShipDistance < 800000 && squaredShipDistance < closestDistance && p.ship.isActive && p.team != this.team)
                    {
                        ship.TargetShip = p.ship;
                        closestDistance = squaredShipDistance;
                    }
                }
            }
        }

        // Update - which includes the state machine
        // Also, for the ship to update its bounding sphere and the set of rays, we need to set its fws, ups, lts, rt instance vars and
        // its position.
        public void Update(GameTime gameTime)
        {
            // Human players are driven by UpdateInput, so only players set up by MakeAI go past
            // this point.
            if (!isAI)
            {
                return;
            }

            // Updating rays
            Vector3 LC = Vector3.Transform(Vector3.Left, ship.Rotation) * 15;
            Vector3 RC = Vector3.Transform(Vector3.Right, ship.Rotation) * 15;
            Vector3 UC = Vector3.Transform(Vector3.Up, ship.Rotation) * 15;
            Vector3 DC = Vector3.Transform(Vector3.Down, ship.Rotation) * 15;
            Vector3 FW = Vector3.Transform(Vector3.Forward, ship.Rotation);


            ship.forwardRays[0] = new Ray(LC + ship.Position, FW);
            ship.forwardRays[1] = new Ray(RC + ship.Position, FW);
            ship.forwardRays[2] = new Ray(UC + ship.Position, FW);
            ship.forwardRays[3] = new Ray(DC + ship.Position, FW);
            ship.forwardRays[4] = new Ray(ship.Position, FW);

            // The sphere is re-centred on the ship every frame with radius 30.
            ship.collisionBndSphere.Center = ship.Position;
            ship.collisionBndSphere.Radius = 30f;

            // Done before stateMachine.Update, so the transition conditions see null instead of a
            // destroyed target.
            if (ship.TargetShip == null || !ship.TargetShip.isActive)
            {
                ship.TargetShip = null;
            }
            // Update may switch state first; the action of whichever state is then current runs
            // with this frame's time.
            stateMachine.Update();
            stateMachine.CurrentState.Tag.Invoke(gameTime);


            // Bounds the speed that the state actions raised by 4 per frame or lerped towards
            // maxAISpeed.
            ship.Speed = MathHelper.Clamp(ship.Speed, 0, GameConstants.MaxVelocity);
            
        }

        // To avoid ships bumping into each other too much
        private bool CheckForCollisions()
        {
            
            // Returns true at the first active ship, AI or human, closer than the limit. This
            // player's own ship is skipped only in the AI loop.
            foreach (Player gamer in Game1.globalHelpers.aiPlayers)
            {
                if (gamer != this && gamer.ship.isActive)
                {
                    // AISafeDistance is compared against a squared length, so it acts as a squared
                    // distance.
                    if ((ship.Position - gamer.ship.Position).LengthSquared() < GameConstants.AISafeDistance)
                    {
                        return true;
                    }
                }
            }
            foreach (NetworkGamer gamer in Game1.globalHelpers.networkSession.AllGamers)
            {
                Player p = (gamer.Tag as Player);
                if (p.ship.isActive)
                {
                    if ((ship.Position - p.ship.Position).LengthSquared() < GameConstants.AISafeDistance)
                    {

                        return true;
                    }
                }
            }

            return false;

        }

        // Updates input for human controlled players
        public void UpdateInput(GameTime gameTime)
        {
            // Reads the controller chosen on the shared helper, and the keyboard directly.
            GamePadState currentState = GamePad.GetState(Game1.globalHelpers.currentPlayerController);
            KeyboardState currentKeyboardState = Keyboard.GetState();

            // Acts only on the frame Enter goes down, found by comparing with the stored last
            // state.
            if (currentKeyboardState.IsKeyDown(Keys.Enter) && lastKeyboardState.IsKeyUp(Keys.Enter)) // Focus the camera view on this player
            {
                followShip = null;
                playerCamera.SwitchCameraMode(Game1.globalHelpers.aspectRatio);                
            }

            ship.HandleInput(currentState, currentKeyboardState, gameTime);

            // If player is dead and wanting to respawn
            if (!ship.isActive)
            {
                GamePadButtons buttons = currentState.Buttons;

                // A new press of B or RightShift while the ship is inactive asks for a respawn.
                // FindSpawnPoint refuses once spawns are used up, and then speed and sound are
                // left alone.
                if ((buttons.B == ButtonState.Pressed && lastState.Buttons.B == ButtonState.Released) || (currentKeyboardState.IsKeyDown(Keys.RightShift) && lastKeyboardState.IsKeyUp(Keys.RightShift)))
                {
                    if (FindSpawnPoint())
                    {
                        ship.Speed = 0;
                        Game1.globalHelpers.soundHyperspaceActivation.Play();
                    }
                }
            }

            // These assignments must stay last: storing the states earlier would make every press
            // look held and defeat the edge checks above.
            lastState = currentState;
            lastKeyboardState = currentKeyboardState;
        }
        /// <summary>
        /// Game time, in whole seconds, of the last missile, shared by Chase and Attack. Because it
        /// starts at 0, the first missile can go only after 10 seconds of game time.
        /// </summary>
        private long secondsSinceLastMissile=0;
    }
}
