/*
 * Simulates, networks, voices and draws one fighter ship. Each frame Update applies the yaw, pitch
 * and roll deltas gathered by HandleInput (or set by other callers) to Rotation, then moves the
 * ship along its forward axis while easing the drawn Position toward the ServerPosition delivered
 * by NetworkUpdate. For the local player's ship, Update also checks missile lock and sounds an
 * alarm when an active missile targets it. The collision helpers call Damage and, for
 * AI-controlled ships, set willCollide. The static LoadContent must run before any Draw, because
 * Draw indexes the shared per-type model, effect and bone-transform arrays that it fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Particle3DSample;

namespace Asteroids
{
	/// <summary>
	/// Each instance adds itself to the global ship list on construction, so creating a Ship has a
	/// side effect beyond the object itself.
	/// </summary>
	public class Ship
	{
		/// <summary>
		/// Drawn position, eased toward ServerPosition every movement update rather than set
		/// directly.
		/// </summary>
		public Vector3 Position = Vector3.Zero;
		/// <summary>
		/// Position before this frame's move; the engine trail is emitted from here.
		/// </summary>
		public Vector3 LastPosition = Vector3.Zero;
		/// <summary>
		/// Authoritative position from NetworkUpdate, also advanced locally at Speed each frame so
		/// it keeps moving between network messages.
		/// </summary>
		public Vector3 ServerPosition = Vector3.Zero;
		public Quaternion ServerRotation = Quaternion.Identity;
		/// <summary>
		/// Re-centred on Position with radius 14 on every movement update; used for ship and
		/// asteroid hits.
		/// </summary>
		public BoundingSphere Bounds = new BoundingSphere();
		/// <summary>
		/// Rebuilt on each fresh press of a targeting button; targetIndex cycles through it.
		/// </summary>
		private List<Ship> targets = new List<Ship>();
		/// <summary>
		/// Read by the ray form of AICheckForImminentCrash; a hit closer than 435 units flags a
		/// crash.
		/// </summary>
		public Ray[] forwardRays = new Ray[5];
		public BoundingSphere collisionBndSphere = new BoundingSphere();
		public float bulletRate = 0.05f;
		public float gun = -1;
		public float missileSide = -1;
		public bool isActive = true;
		public Quaternion targetRotation = Quaternion.Identity;
		public Quaternion Rotation = Quaternion.Identity;
		public Matrix ShipWorld = Matrix.Identity;
		/// <summary>
		/// The static arrays each hold two entries, one per ship type, filled by LoadContent.
		/// </summary>
		public static Model[] gs_shipModels;
		public static Matrix[][] gs_shipModelTransforms;
		public static Effect[] gs_shipEffects;
		public static Texture2D[] gs_shipColorTextures;
		public static Texture2D[] gs_shipNormalTextures;
		public static Vector4[] gs_shipSpecularColors;
		public static Color[] gs_engineColors;
		/// <summary>
		/// Set from the constructor argument, then overwritten in Draw with team modulo the model
		/// count; UpdateEngineLights uses it to choose the engine colour.
		/// </summary>
		public int m_typeIndex;
		/// <summary>
		/// Blend weight toward ServerPosition: reset to 0 by NetworkUpdate, raised by 4 per second,
		/// capped at 1, so it reaches full weight about 0.25 s after a message.
		/// </summary>
		public float GhostDt;
		public float Speed;
		/// <summary>
		/// Speed from the previous frame, compared against Speed to decide whether the ship is
		/// thrusting.
		/// </summary>
		public float LastSpeed;
		/// <summary>
		/// The last input states let HandleInput and PlayGunSound react only to presses that begin
		/// this frame.
		/// </summary>
		public GamePadState lastGamePadState;
		public KeyboardState lastKeyboardState;
		/// <summary>
		/// -1 until the host computes the sector index.
		/// </summary>
		public int lastSectorMapIndex;
		public int lastSectorListIndex;
		public bool isleader;
		public bool hasLeader;
		public bool respawn;
		public Ship Leader;
		public Vector3 evadePos;
		/// <summary>
		/// Set to true by the crash checks; no method in this class sets it back to false.
		/// </summary>
		public bool willCollide;
		public Vector3 collisionPosition;
		public Vector3 targetPosition;
		/// <summary>
		/// Position in targets that the next cycle press will select.
		/// </summary>
		private int targetIndex;
		public float bulletTimeFraction;
		public float engineFraction;
		/// <summary>
		/// Per-frame rotation deltas in radians; UpdateShipRotation applies them once and then
		/// zeroes them.
		/// </summary>
		public float yaw;
		public float pitch;
		public float roll;
		private float turningSpeed;
		/// <summary>
		/// Starts at 30 in the constructor and is reduced by Damage.
		/// </summary>
		public float hitpoints;
		public Ship TargetShip;
		/// <summary>
		/// Set while the ship is beyond 5000 units from the origin; steering then comes from
		/// PointTowardsVector3 instead of input.
		/// </summary>
		public bool lostControl;
		public Quaternion originalRotation;
		public Player player;
		/// <summary>
		/// Each sound pairs an emitter on this ship with a listener on the current player's ship
		/// for Apply3D.
		/// </summary>
		AudioEmitter engineEmitter = new AudioEmitter();
		AudioEmitter gunEmitter = new AudioEmitter();
		AudioEmitter missileEmitter = new AudioEmitter();
		AudioEmitter alarmEmitter = new AudioEmitter();
		AudioListener gunListener = new AudioListener();
		AudioListener missileListener = new AudioListener();
		AudioListener engineListener = new AudioListener();
		AudioListener alarmListener = new AudioListener();
		SoundEffect soundEngine;
		SoundEffect soundGunSpinUp;
		SoundEffect soundGunFire;
		SoundEffect soundMissileLaunch;
		SoundEffect soundMissileLockAlarm;
		public SoundEffectInstance soundMissileLockAlarmInstance;
		public SoundEffectInstance soundEngineInstance;
		public SoundEffectInstance soundGunSpinUpInstance;
		public SoundEffectInstance soundGunFireInstance;
		public SoundEffectInstance soundMissileLaunchInstance;
		/// <summary>
		/// Base thrust unit: W adds it whole each frame, and stick input adds a fraction of it.
		/// </summary>
		const float VelocityScale = 300.0f;

		/// <summary>
		/// Loads the sound instances and sets the starting state; the engine loop uses a raised
		/// pitch of 0.5 on XNA's -1 to 1 scale.
		/// </summary>
		public Ship(int typeIndex, Player inPlayer)
		{
			player = inPlayer;
			Position = Vector3.Zero;
			m_typeIndex = typeIndex;
			lastSectorMapIndex = -1;
			soundEngine = Game1.globalHelpers.soundEngine;
			soundEngineInstance = soundEngine.CreateInstance();
			soundEngineInstance.Pitch = 0.5f;
			soundEngineInstance.Volume = 1;
			soundEngineInstance.IsLooped = true;
			soundGunSpinUp = Game1.globalHelpers.Content.Load<SoundEffect>("Audio/Waves/GunSpinUp");
			soundGunFire = Game1.globalHelpers.Content.Load<SoundEffect>("Audio/Waves/gunshot");
			soundMissileLaunch = Game1.globalHelpers.Content.Load<SoundEffect>("Audio/Waves/MissileLaunch");
			soundMissileLockAlarm = Game1.globalHelpers.Content.Load<SoundEffect>("Audio/Waves/MissileLockAlarm");
			soundMissileLockAlarmInstance = soundMissileLockAlarm.CreateInstance();
			soundMissileLaunchInstance = soundMissileLaunch.CreateInstance();
			soundGunSpinUpInstance = soundGunSpinUp.CreateInstance();
			soundGunFireInstance = soundGunFire.CreateInstance();
			soundGunFireInstance.IsLooped = false;
			soundGunSpinUpInstance.Volume = 0.1f;
			soundGunSpinUpInstance.IsLooped = false;
			engineEmitter.DopplerScale = 5;
			hitpoints = 30;
			// Only the host, and only once a sector map exists, records the starting sector;
			// Bounds.Center is still zero at this point.
			if (Game1.globalHelpers.networkSession.IsHost && Game1.globalHelpers.m_serverClass.m_sectorMap != null)
			{
				lastSectorMapIndex = SectorMap.GetMySectorIndex(Bounds.Center);
			}
			Game1.globalHelpers.shipList.Add(this);
		}

		/// <summary>
		/// Builds two ship types, index 0 and 1. Each type gets its own clone of the normal-map
		/// effect so that the two sets of textures don't overwrite each other.
		/// </summary>
		public static void LoadContent(ContentManager content)
		{
			Ship.gs_shipModels = new Model[2];
			Ship.gs_shipModelTransforms = new Matrix[2][];
			Ship.gs_shipEffects = new Effect[2];
			Ship.gs_shipColorTextures = new Texture2D[2];
			Ship.gs_shipNormalTextures = new Texture2D[2];
			Ship.gs_engineColors = new Color[2];

			Ship.gs_engineColors[0] = new Color(50, 150, 255, 50);
			Ship.gs_engineColors[1] = new Color(255, 75, 50, 50);

			Ship.gs_shipEffects[0] = GlobalHelpers.gs_globalHelpers.normalMapEffect.Clone();
			Ship.gs_shipEffects[1] = GlobalHelpers.gs_globalHelpers.normalMapEffect.Clone();

			Ship.gs_shipColorTextures[0] = content.Load<Texture2D>("Textures/Ships/Colonial_HeavyFighter/ColFigher_col");
			Ship.gs_shipNormalTextures[0] = content.Load<Texture2D>("Textures/Ships/Colonial_HeavyFighter/ColFighter_normal_spec");
			Ship.gs_shipEffects[0].Parameters["xTextureColor"].SetValue(Ship.gs_shipColorTextures[0]);
			Ship.gs_shipEffects[0].Parameters["xTextureNorm"].SetValue(Ship.gs_shipNormalTextures[0]);

			Ship.gs_shipColorTextures[1] = content.Load<Texture2D>("Textures/Ships/Drone_HeavyFighter/DroneFighter_col");
			Ship.gs_shipNormalTextures[1] = content.Load<Texture2D>("Textures/Ships/Drone_HeavyFighter/DroneFighter_norm_spec");
			Ship.gs_shipEffects[1].Parameters["xTextureColor"].SetValue(Ship.gs_shipColorTextures[1]);
			Ship.gs_shipEffects[1].Parameters["xTextureNorm"].SetValue(Ship.gs_shipNormalTextures[1]);

			Ship.gs_shipModels[0] = content.Load<Model>("Models\\Ships\\colonial_HeavyFighter");
			Ship.gs_shipModels[1] = content.Load<Model>("Models\\Ships\\drone_HeavyFighter");
			
			Ship.gs_shipSpecularColors = new Vector4[2];
			Ship.gs_shipSpecularColors[0] = new Vector4(0.1f, 0.1f, 0.1f, 1.0f);
			Ship.gs_shipSpecularColors[1] = new Vector4(0.5f, 0.5f, 0.5f, 1.0f);
			
			// Caches absolute bone transforms once so Draw needn't recompute them, and assigns the
			// type's effect to every mesh part, so mesh.Effects in Draw yields exactly that
			// effect.
			for (int i = 0; i < Ship.gs_shipModels.Length; i ++)
			{
				Ship.gs_shipModelTransforms[i] = new Matrix[Ship.gs_shipModels[i].Bones.Count];
				Ship.gs_shipModels[i].CopyAbsoluteBoneTransformsTo(Ship.gs_shipModelTransforms[i]);
				foreach (ModelMesh mesh in Ship.gs_shipModels[i].Meshes)
				{
					foreach (ModelMeshPart part in mesh.MeshParts)
					{
						part.Effect = Ship.gs_shipEffects[i];
					}
				}
			}
		}

		/// <summary>
		/// Flags a crash if the collision sphere already overlaps the object, or if any forward ray
		/// meets it within 435 units; a hit at 500 units counts for nothing. The flag is only ever
		/// set here, never cleared.
		/// </summary>
		public void AICheckForImminentCrash(BoundingSphere objectSphere)
		{
			if (this.collisionBndSphere.Intersects(objectSphere))
			{
				this.willCollide = true;
				return;
			}
			float? distance;
			for (int i = 0; i < this.forwardRays.Length; i++)
			{
				distance = this.forwardRays[i].Intersects(objectSphere);
				if ((distance != null) && (distance <= 435))
				{
					this.willCollide = true;
					break;
				}
			}
		}

		/// <summary>
		/// Overlap-only test. IntersectShip uses it for the ship's own target, so a target lying
		/// ahead along the rays does not raise the flag.
		/// </summary>
		public void AICheckForImminentCrashNoRay(BoundingSphere objectSphere)
		{
			if (this.collisionBndSphere.Intersects(objectSphere))
			{
				this.willCollide = true;
			}
		}

		/// <summary>
		/// Compares squared distances to avoid a square root; a point exactly on the surface does
		/// not count, because the comparison is strict.
		/// </summary>
		public void AICheckForImminentCrash(Vector3 objectPoint)
		{
			float distanceSquared = Vector3.DistanceSquared(objectPoint, this.collisionBndSphere.Center);
			if (distanceSquared < (this.collisionBndSphere.Radius * this.collisionBndSphere.Radius))
			{
				this.willCollide = true;
			}
		}

		/// <summary>
		/// Rotation runs before movement, so this frame's travel already uses the new heading.
		/// </summary>
		public void Update(GameTime gameTime)
		{
			// Nothing moves while the network session is still being created.
			if (Game1.globalHelpers.networkSession.SessionState == NetworkSessionState.Creating)
			{
				return;
			}
			this.UpdateShipRotation(gameTime);
			this.UpdateShipMovement(gameTime);
			if ((Game1.globalHelpers.currentPlayer == null) || (Game1.globalHelpers.currentPlayer.ship != this))
			{
				return;
			}
			// The lock check and the alarm run only for the local player's own ship.
			this.GetMissleLock();
			foreach (Missile missile in Missile.missileList)
			{
				if (missile.isActive && isActive && (missile.targetShip == this))
				{
					this.PlayMissileLockAlarm();
					// One alarm call per frame is enough, however many missiles are chasing the
					// ship.
					break;
				}
			}
		}

		/// <summary>
		/// Restarting GhostDt at 0 restarts the position blend; Speed is replaced outright by the
		/// sender's value.
		/// </summary>
		public void NetworkUpdate(Vector3 position, Quaternion rotation, float speed)
		{
			this.GhostDt = 0.0f;
			this.ServerPosition = position;
			this.ServerRotation = rotation;
			this.Speed = speed;
		}

		/// <summary>
		/// While lostControl is set, nothing here runs and the deltas are not cleared;
		/// PointTowardsVector3 turns the ship instead.
		/// </summary>
		private void UpdateShipRotation(GameTime gameTime)
		{
			if (!this.lostControl)
			{
				// Normalising before each multiply keeps accumulated rounding from distorting the
				// quaternion.
				Rotation.Normalize();
				turningSpeed = (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000;
				turningSpeed *= 2;
				Rotation *= Quaternion.CreateFromYawPitchRoll(yaw, pitch, roll);
				// Ships other than the local one drift 1% per frame towards the host's rotation,
				// which hides jumps in orientation. With no local player, every ship drifts.
				if ((Game1.globalHelpers.currentPlayer == null) || (this != Game1.globalHelpers.currentPlayer.ship))
				{
					Rotation = Quaternion.Slerp(this.Rotation, this.ServerRotation, 0.01f);
				}
				// Zeroing the deltas means each input is applied to Rotation exactly once.
				yaw = 0.0f;
				pitch = 0.0f;
				roll = 0.0f;
			}
		}

		private void UpdateShipMovement(GameTime gameTime)
		{
			// Speed is clamped to between 0 and MaxVelocity, so reverse stick input can slow the
			// ship but never move it backwards.
			this.Speed = MathHelper.Clamp(this.Speed, 0, GameConstants.MaxVelocity);
			Vector3 shipDirection = Vector3.Transform(Vector3.Forward, this.Rotation);
			float elapsedTime = (float)gameTime.ElapsedGameTime.TotalSeconds;
			LastPosition = Position;
			// Both positions advance by the same step, so the blend below corrects only the
			// network difference.
			ServerPosition += shipDirection * this.Speed * elapsedTime;
			Position += shipDirection * this.Speed * elapsedTime;
			GhostDt = Math.Min(1, GhostDt + elapsedTime * 4);
			// Beyond 100 units (squared 10000) the ship snaps to the server position; closer than
			// that it slides there by GhostDt, e.g. 0.067 of the gap per 16 ms frame shortly after
			// a message.
			if (Vector3.DistanceSquared(this.Position, ServerPosition) > 10000)
			{
				Position = ServerPosition;
			}
			else
			{
				Position = Vector3.Lerp(Position, ServerPosition, GhostDt);
			}
			this.Bounds.Center = this.Position;
			this.Bounds.Radius = 14;
			// Rotation first, then translation, so the model turns about its own centre.
			ShipWorld = Matrix.CreateFromQuaternion(this.Rotation) * Matrix.CreateTranslation(this.Position);
			UpdateEngineLights(gameTime);
			// UpdateEngineLights has already compared Speed with last frame's value; only now is
			// LastSpeed updated.
			LastSpeed = Speed;
			if ((Game1.globalHelpers.currentPlayer != null) && (this != Game1.globalHelpers.currentPlayer.followShip))
			{
				// Ships other than the one the local player follows lose 1% of their speed per
				// frame, e.g. 200 becomes 198.
				Speed *= 0.99f;
			}
			// The host tracks every ship's sector each frame.
			if (Game1.globalHelpers.networkSession.IsHost)
			{
				lastSectorMapIndex = SectorMap.GetMySectorIndex(Bounds.Center);
			}
		}

		/// <summary>
		/// Thrusting means speed did not fall and was not zero last frame. After the 1% decay,
		/// Speed is 0.99 of LastSpeed, so a coasting ship shows no trail until input adds speed
		/// again.
		/// </summary>
		public void UpdateEngineLights(GameTime gameTime)
		{
			float totalSeconds = (float)gameTime.ElapsedGameTime.TotalSeconds;
			bool thrusting = (this.Speed >= this.LastSpeed) && (this.LastSpeed != 0f);
			if (thrusting)
			{
				ParticleSystemManager.EmitEngineTrail(this, LastPosition, totalSeconds);
			}
			// Only the ship owned by the current player adds a light, and it adds one every call,
			// black when not thrusting, so the shared counter grows by one either way.
			if ((Game1.globalHelpers.currentPlayer != null) && (Game1.globalHelpers.currentPlayer == player))
			{
				if (thrusting)
				{
					Game1.globalHelpers.m_engineLights[Game1.globalHelpers.m_engineLightCount++] = new Light(this.Position, gs_engineColors[m_typeIndex]);
				}
				else
				{
					Game1.globalHelpers.m_engineLights[Game1.globalHelpers.m_engineLightCount++] = new Light(this.Position, 0,0,0);
				}
			}
		}

		/// <summary>
		/// World units are divided by 100 and speeds by 5 for the 3D audio; the listener always
		/// sits on the current player's ship.
		/// </summary>
		public void PlayMissileLaunch()
		{
			if (Game1.globalHelpers.currentPlayer == null)
			{
				return;
			}
			missileEmitter.Position = Position / 100;
			Vector3 shipDirection = Vector3.Transform(Vector3.Forward, Rotation);
			shipDirection.Normalize();
			missileEmitter.Velocity = shipDirection * Speed / 5;
			missileEmitter.Up = Vector3.Transform(Vector3.Up, Rotation);
			missileEmitter.Forward = Vector3.Transform(Vector3.Forward, Rotation);
			Ship currentShip = Game1.globalHelpers.currentPlayer.ship;
			missileListener.Position = currentShip.Position / 100;
			missileListener.Velocity = Vector3.Transform(Vector3.Forward, currentShip.Rotation) * currentShip.Speed / 5;
			missileListener.Up = Vector3.Transform(Vector3.Up, currentShip.Rotation);
			missileListener.Forward = Vector3.Transform(Vector3.Forward, currentShip.Rotation);
			// Only the player's own launches force full volume; other ships keep the instance's
			// existing volume.
			if (currentShip == this)
			{
				soundMissileLaunchInstance.Volume = 1.0f;
			}
			soundMissileLaunchInstance.Apply3D(missileListener, missileEmitter);
			// A launch sound already playing is not restarted.
			if (this.soundMissileLaunchInstance.State != SoundState.Playing)
			{
				soundMissileLaunchInstance.Play();
			}
		}

		/// <summary>
		/// Sounds only when the current player owns this ship; missiles aimed at other ships stay
		/// silent here.
		/// </summary>
		public void PlayMissileLockAlarm()
		{
			if (Game1.globalHelpers.currentPlayer == null)
			{
				return;
			}
			else if (Game1.globalHelpers.currentPlayer != player)
			{
				return;
			}
			this.alarmEmitter.Position = this.Position / 100f;
			Vector3 shipDirection = Vector3.Transform(Vector3.Forward, Rotation);
			shipDirection.Normalize();
			this.alarmEmitter.Velocity = (shipDirection * this.Speed) / 5f;
			this.alarmEmitter.Up = Vector3.Transform(Vector3.Up, Rotation);
			this.alarmEmitter.Forward = Vector3.Transform(Vector3.Forward, Rotation);
			Ship currentShip = Game1.globalHelpers.currentPlayer.ship;
			this.alarmListener.Position = currentShip.Position / 100f;
			this.alarmListener.Velocity = (Vector3.Transform(Vector3.Forward, currentShip.Rotation) * currentShip.Speed) / 5f;
			this.alarmListener.Up = Vector3.Transform(Vector3.Up, currentShip.Rotation);
			this.alarmListener.Forward = Vector3.Transform(Vector3.Forward, currentShip.Rotation);
			if (currentShip == this)
			{
				soundMissileLockAlarmInstance.Volume = 0.4f;
			}
			soundMissileLockAlarmInstance.Apply3D(this.alarmListener, this.alarmEmitter);
			if (soundMissileLockAlarmInstance.State != SoundState.Playing)
			{
				soundMissileLockAlarmInstance.Play();
			}
		}

		/// <summary>
		/// Only the current player's own ship makes the gun sound; currentKeyboardState is not
		/// read, so only the right trigger above 0.2 can start it.
		/// </summary>
		public void PlayGunSound(GamePadState currentGamePadState, KeyboardState currentKeyboardState)
		{
			if (Game1.globalHelpers.currentPlayer == null)
			{
				return;
			}
			gunEmitter.Position = Position / 100;
			Vector3 shipDirection = Vector3.Transform(Vector3.Forward, Rotation);
			shipDirection.Normalize();
			gunEmitter.Velocity = shipDirection * Speed / 5;
			gunEmitter.Up = Vector3.Transform(Vector3.Up, Rotation);
			gunEmitter.Forward = Vector3.Transform(Vector3.Forward, Rotation);
			Ship currentShip = Game1.globalHelpers.currentPlayer.ship;
			gunListener.Position = currentShip.Position / 100;
			gunListener.Velocity = Vector3.Transform(Vector3.Forward, currentShip.Rotation) * currentShip.Speed / 5;
			gunListener.Up = Vector3.Transform(Vector3.Up, currentShip.Rotation);
			gunListener.Forward = Vector3.Transform(Vector3.Forward, currentShip.Rotation);
			if (currentShip == this)
			{
				soundGunFireInstance.Apply3D(gunListener, gunEmitter);
				// On the frame the trigger first crosses 0.2, the method returns without playing;
				// firing sound starts from the next frame.
				if (((currentGamePadState.Triggers.Right > 0.2f) && 
					(lastGamePadState.Triggers.Right < 0.2f)) 
				)
				{
					return;
				}
				if (((currentGamePadState.Triggers.Right > 0.2f) && 
					(soundGunFireInstance.State != SoundState.Playing))		    
				)
				{
					// Starting from the default volume of 1, the shots play at 0.3, then 0.35,
					// then 0.3 and so on, because a value above 0.3 is pulled back and any other
					// rises by 0.05.
					if (soundGunFireInstance.Volume > 0.3f)
					{
						soundGunFireInstance.Volume = 0.3f;
					}
					else
					{
						soundGunFireInstance.Volume += 0.05f;
					}
					soundGunFireInstance.Play();
				}
			}
		}

		/// <summary>
		/// The engine uses a finer scale than the weapons: positions are divided by 50 instead of
		/// 100.
		/// </summary>
		public void PlaySounds()
		{
			if (Game1.globalHelpers.currentPlayer == null)
			{
				return;
			}
			if (Game1.globalHelpers.networkSession.SessionState == NetworkSessionState.Creating)
			{
				return;
			}
			engineEmitter.Position = Position / 50;
			Vector3 shipDirection = Vector3.Transform(Vector3.Forward, Rotation);
			shipDirection.Normalize();
			engineEmitter.Velocity = shipDirection * Speed / 5;
			engineEmitter.Up = Vector3.Transform(Vector3.Up, Rotation);
			engineEmitter.Forward = Vector3.Transform(Vector3.Forward, Rotation);
			Ship currentShip = Game1.globalHelpers.currentPlayer.ship;
			if(currentShip == this)
				soundEngineInstance.Volume = 1;
			else
				soundEngineInstance.Volume = .6f;
			// Engines are heard only from the player's own ship or from ships within 100 units;
			// outside that range the instance is neither started nor stopped here.
			if ((currentShip == this) || (Vector3.DistanceSquared(Position, currentShip.Position) < 10000))
			{
				// The listener is moved 5 units along world forward, not along the ship's own
				// heading.
				engineListener.Position = (currentShip.Position / 50) + Vector3.Forward * 5;
				engineListener.Velocity = (Vector3.Transform(Vector3.Forward, currentShip.Rotation) * currentShip.Speed) / 5;
				engineListener.Up = Vector3.Transform(Vector3.Up, currentShip.Rotation);
				engineListener.Forward = Vector3.Transform(Vector3.Forward, currentShip.Rotation);
				soundEngineInstance.Apply3D(engineListener, engineEmitter);
				// Volume is reset at the top of each call, so a nearby ship above speed 10 plays
				// at 0.7 and the player's own ship at 1.
				if (Speed > 10)
				{
					soundEngineInstance.Volume = Math.Min(1, soundEngineInstance.Volume + 0.1f);
					if (soundEngineInstance.State != SoundState.Playing)
					{
						soundEngineInstance.Play();
					}
				}
				else
				{
					soundEngineInstance.Stop();
				}
			}
		}

		/// <summary>
		/// A cheap test against the asteroid's outer sphere comes first; only then are its per-type
		/// collision spheres checked, stopping at the first hit.
		/// </summary>
		public void IntersectAsteroid(Asteroid other)
		{
			if ((other == null) || !other.isActive)
			{
				return;
			}
			if (this.Bounds.Intersects(other.boundSph))
			{
				bool collision = false;
				int sphereCount = Asteroid.gs_asteroidCollisionSpheres[other.m_typeIndex].Length;
				for (int i = 0; (i < sphereCount) && !collision; i++)
				{
					BoundingSphere s = Asteroid.gs_asteroidCollisionSpheres[other.m_typeIndex][i];
					// Each sphere centre is scaled, rotated by the asteroid's rotation and offset
					// by its centre; the radius is scaled by size times 2, e.g. radius 3 at size 2
					// becomes 12.
					s.Center = other.boundSph.Center + Vector3.Transform(s.Center, (other.modelScaleTransform * Matrix.CreateFromQuaternion(other.rotation)));
					s.Radius = s.Radius * (other.size * 2);
					collision |= this.Bounds.Intersects(s);
				}
				if (collision)
				{
					// Damage equals the asteroid's size, and the null killer means no kill is
					// credited.
					this.Damage(other.size, null);
				}
			}
			// AI avoidance runs whether or not the asteroid was hit.
			if (this.player.isAI)
			{
				this.AICheckForImminentCrash(other.boundSph);
			}
		}

		public void IntersectShip(Ship other)
		{
			if ((other == null) || !other.isActive)
			{
				return;
			}
			// On overlap both ships take the same damage, each crediting the other's player.
			if (this.Bounds.Intersects(other.Bounds))
			{
				this.Damage(GameConstants.ShipCollideDamage, other.player);
				other.Damage(GameConstants.ShipCollideDamage, player);
			}
			else if (this.player.isAI)
			{
				// The comparison uses the target held by this player's ship, not this instance's
				// TargetShip field.
				if (other != this.player.ship.TargetShip)
				{
					this.AICheckForImminentCrash(other.Bounds);
				}
				else
				{
					this.AICheckForImminentCrashNoRay(other.Bounds);
				}
			}
		}

		/// <summary>
		/// Hitpoints fall on every call, even for an inactive ship, but the isActive guard makes
		/// death counting, kill credit and the explosion happen only once. For example, 30
		/// hitpoints less damage 2 leaves 28.
		/// </summary>
		public void Damage(float damage, Player killingPlayer)
		{
			hitpoints -= damage;
			if (isActive && (hitpoints <= 0))
			{
				isActive = false;
				player.deaths++;
				// Self-inflicted deaths give no kill.
				if ((killingPlayer != null) && (killingPlayer != player))
				{
					killingPlayer.kills++;
				}
				Explosion.AddExplosion(Position, Vector3.Zero, 5);
				// The explosion is drawn locally and also queued so it can be sent over the
				// network.
				Explosion.gs_explosionUpdates.Add(new Explosion.ExplosionNetwork(Position, Vector3.Zero, 5));
			}
		}

		/// <summary>
		/// A look-at matrix from the origin toward the target, transposed, gives an orientation
		/// facing the target; lock holds while that orientation's forward axis is less than 10
		/// degrees from the ship's. If rounding pushes the dot product past 1, Acos returns NaN,
		/// the comparison fails and the lock is cleared.
		/// </summary>
		public void GetMissleLock()
		{
			if (TargetShip == null)
				return;
			
			Vector3 cameraPos = TargetShip.Position - this.Position; 
			Vector3 cameraUp = Vector3.Transform(Vector3.Up, Rotation);
			Matrix cameraMat = Matrix.CreateLookAt(Vector3.Zero, cameraPos, cameraUp);
			cameraMat = Matrix.Transpose(cameraMat);
			// targetRotation remains set after this call, and HandleInput compares it with
			// Identity when deciding lostControl.
			targetRotation = Quaternion.CreateFromRotationMatrix(cameraMat);
					
			Vector3 vec1 = Vector3.Transform(Vector3.Forward, Rotation);
			Vector3 vec2 = Vector3.Transform(Vector3.Forward, targetRotation);
			vec1.Normalize();
			vec2.Normalize();
			float dot = Vector3.Dot(vec1, vec2);
			float angle = (float)Math.Acos(dot);
			if (angle < MathHelper.ToRadians(10))
			{
				player.missileLock = true;
			}
			else
			{
				player.missileLock = false;
			}
		}

		/// <summary>
		/// Same test as GetMissleLock but with a 20-degree cone, and it sets bulletLock.
		/// </summary>
		public void GetAIBulletLock()
		{
			if (TargetShip == null)
			{
				return;
			}
			Vector3 cameraPos = this.TargetShip.Position - this.Position;
			Vector3 cameraUp = Vector3.Transform(Vector3.Up, this.Rotation);
			Matrix cameraMat = Matrix.CreateLookAt(Vector3.Zero, cameraPos, cameraUp);
			cameraMat = Matrix.Transpose(cameraMat);
			this.targetRotation = Quaternion.CreateFromRotationMatrix(cameraMat);
			Vector3 vec1 = Vector3.Transform(Vector3.Forward, this.Rotation);
			Vector3 vec2 = Vector3.Transform(Vector3.Forward, this.targetRotation);
			vec1.Normalize();
			vec2.Normalize();
			float dot = Vector3.Dot(vec1, vec2);
			float angle = (float) Math.Acos(dot);
			if (angle < MathHelper.ToRadians(20f))
			{
				this.player.bulletLock = true;
			}
			else
			{
				this.player.bulletLock = false;
			}
		}
		
		public void HandleInput(GamePadState controllerState, KeyboardState currentKeyState, GameTime gameTime)
		{
			if (currentKeyState.IsKeyDown(Keys.P) && isActive)
			{
				this.isActive = false;
			}
			// Targeting happens only on a fresh press: every one of the four controls must have
			// been up in the last stored state.
			if ((currentKeyState.IsKeyDown(Keys.C) || controllerState.IsButtonDown(Buttons.LeftShoulder)) ||
				(currentKeyState.IsKeyDown(Keys.B) || controllerState.IsButtonDown(Buttons.RightShoulder)))
			{
				if ((!lastKeyboardState.IsKeyDown(Keys.C)) && (!lastGamePadState.IsButtonDown(Buttons.LeftShoulder)) &&
					(!lastKeyboardState.IsKeyDown(Keys.B)) && (!lastGamePadState.IsButtonDown(Buttons.RightShoulder)))
				{
					targets.Clear();
					// The nearest active enemy ship, whether a remote gamer's or an AI's, becomes
					// TargetShip. If none is found, the previous target stays.
					double minTarged = Double.MaxValue;
					foreach (NetworkGamer gamer in Game1.globalHelpers.networkSession.RemoteGamers)
					{
						Player player2 = gamer.Tag as Player;
						if ((player2.team != player.team) && player2.ship.isActive)
						{
							targets.Add(player2.ship);
							if ((player2.ship.Position - Position).LengthSquared() < minTarged)
							{
								minTarged = (player2.ship.Position - Position).LengthSquared();
								TargetShip = player2.ship;
							}
						}
					}
					for (int i = 0; i < Game1.globalHelpers.gameManager.NumAI; i++)
					{
						if ((Game1.globalHelpers.aiPlayers[i] != null) && (Game1.globalHelpers.aiPlayers[i].team != player.team) && Game1.globalHelpers.aiPlayers[i].ship.isActive)
						{
							targets.Add(Game1.globalHelpers.aiPlayers[i].ship);
							if ((Game1.globalHelpers.aiPlayers[i].ship.Position - this.Position).LengthSquared() < minTarged)
							{
								minTarged = (Game1.globalHelpers.aiPlayers[i].ship.Position - this.Position).LengthSquared();
								TargetShip = Game1.globalHelpers.aiPlayers[i].ship;
							}
						}
					}
					// Cycling overrides the nearest choice with targets[targetIndex], wrapping to
					// 0; with 3 targets and targetIndex 3, entry 0 is picked and the index becomes
					// 1.
					if (currentKeyState.IsKeyDown(Keys.B) || controllerState.IsButtonDown(Buttons.RightShoulder))
					{
						if (targetIndex >= targets.Count)
						{
							targetIndex = 0;
						}
						if (targets.Count > 0)
						{
							TargetShip = targets[targetIndex];
						}
						targetIndex++;
					}
					else
					{
						// Picking the nearest resets the cycle to the entry after it; if the
						// target is not in the list, IndexOf gives -1 and the cycle starts at 0.
						targetIndex = targets.IndexOf(TargetShip);
						targetIndex++;
					}
				}
			}

			// Clients can switch to following the host's ship; the host cannot.
			if (currentKeyState.IsKeyDown(Keys.Tab)
			    && (!lastKeyboardState.IsKeyDown(Keys.Tab))
			    && !Game1.globalHelpers.networkSession.IsHost)
			{
				player.followShip = ((Player)Game1.globalHelpers.networkSession.Host.Tag).ship;
			}

			if ((TargetShip != null) && !TargetShip.isActive)
			{
				TargetShip = null;
			}

			// Leaving the 5000-unit radius sets lostControl only while targetRotation is Identity;
			// the else branch resets it to Identity. lostControl is cleared only once the ship is
			// back within 5000 units.
			if ((Vector3.Distance(Vector3.Zero, Position) > 5000) && (targetRotation == Quaternion.Identity))
			{
				lostControl = true;
				originalRotation = Rotation;
			}
			else
			{
				if (lostControl && (Vector3.Distance(Vector3.Zero, Position) <= 5000))
				{
					lostControl = false;
				}
				targetRotation = Quaternion.Identity;
			}

			if (lostControl)
			{
				// While out of bounds, input and weapons are ignored; speed grows by 90 each call
				// and the ship turns slowly toward the origin.
				Speed += 90;
				PointTowardsVector3(Vector3.Zero, 0.01f);
			}
			else
			{
				// When invertY is off the modifier is -1, which flips the sign of every pitch
				// input.
				int invertModifier = 1;
				if (!Game1.globalHelpers.invertY)
				{
					invertModifier = -1;
				}
				// An inactive ship returns before the last-state fields are updated, so later edge
				// checks compare against the state from when it was last active.
				if (!isActive)
					return;
				// Rates are in radians per second scaled by the frame time, e.g. holding Left for
				// a 16 ms frame adds 0.024 to yaw.
				if (currentKeyState.IsKeyDown(Keys.A))
				{
					roll += 0.8f * (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000;
				}
				if (currentKeyState.IsKeyDown(Keys.D))
				{
					roll -= 0.8f * (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000;
				}
				if (currentKeyState.IsKeyDown(Keys.Up))
				{
					pitch -= invertModifier * 1.5f * (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000;
				}
				if (currentKeyState.IsKeyDown(Keys.Down))
				{
					pitch += invertModifier * 1.5f * (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000;
				}
				if (currentKeyState.IsKeyDown(Keys.Left))
				{
					yaw += 1.5f * (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000;
				}
				if (currentKeyState.IsKeyDown(Keys.Right))
				{
					yaw -= 1.5f * (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000;
				}
				pitch -= invertModifier * controllerState.ThumbSticks.Right.Y * 1.0f * (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000;
				yaw -= controllerState.ThumbSticks.Right.X * 0.8f * (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000;
				// Left-stick roll has a 0.3 dead zone; the right stick has none.
				if (Math.Abs(controllerState.ThumbSticks.Left.X) > 0.3f)
				{
					roll -= controllerState.ThumbSticks.Left.X * 2.0f * (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000;
				}
				// Full forward stick adds 2.4 per frame and full back subtracts 0.3, so braking is
				// far weaker than thrust; the clamp in UpdateShipMovement bounds the result.
				if (controllerState.ThumbSticks.Left.Y > 0)
				{
					Speed += VelocityScale * controllerState.ThumbSticks.Left.Y * .008f;
				}
				else
				{
					Speed += VelocityScale * controllerState.ThumbSticks.Left.Y * .001f;
				}
				if (currentKeyState.IsKeyDown(Keys.W))
				{
					Speed += VelocityScale;
				}
				this.WeaponsFire(controllerState, currentKeyState, gameTime, Game1.globalHelpers.currentPlayer);
			}
			lastGamePadState = controllerState;
			lastKeyboardState = currentKeyState;
		}

		/// <summary>
		/// The player parameter hides the field; HandleInput passes the current player, whose
		/// missileLock decides missile fire.
		/// </summary>
		private void WeaponsFire(GamePadState controllerState, KeyboardState currentKeyState, GameTime gameTime, Player player)
		{
			float elapsedTime;
			bool launch;
			if (isActive)
			{
				if (controllerState.Triggers.Right > 0 || currentKeyState.IsKeyDown(Keys.Space))
				{
					PlayGunSound(controllerState, currentKeyState);
					elapsedTime = (float)gameTime.ElapsedGameTime.TotalSeconds;
					// The gun sound is started before the bullet is added.
					Bullet.AddBulletLocal(player, elapsedTime);
				}
			}
			if (player.missileLock && isActive)
			{
				if (controllerState.Triggers.Left > 0 || currentKeyState.IsKeyDown(Keys.V))
				{
					if (TargetShip != null)
					{
						// The launch sound plays only when AddMissileLocal reports that a missile
						// was added.
						launch = Missile.AddMissileLocal(player, TargetShip);
						if (launch)
							PlayMissileLaunch();
					}
				}
			}
		}

		/// <summary>
		/// Builds targetRotation as in GetMissleLock. An amount of 1 or more snaps to it; a smaller
		/// amount is limited to a random 0.3 to 3.3 degree step: at 30 degrees off with a
		/// 1.5-degree step, the slerp amount becomes 0.05. When already within the step, the given
		/// amount is used unchanged.
		/// </summary>
		public void PointTowardsVector3(Vector3 targetvec, float slerpAmount)
		{
			Vector3 cameraPos = targetvec - this.Position; 
			Vector3 cameraUp = Vector3.Transform(Vector3.Up, Rotation);
			Matrix cameraMat = Matrix.CreateLookAt(Vector3.Zero, cameraPos, cameraUp);
			cameraMat = Matrix.Transpose(cameraMat);
			targetRotation = Quaternion.CreateFromRotationMatrix(cameraMat);
			if (slerpAmount < 1)
			{
				Vector3 vec1 = Vector3.Transform(Vector3.Forward, Rotation);
				Vector3 vec2 = Vector3.Transform(Vector3.Forward, targetRotation);
				vec1.Normalize();
				vec2.Normalize();
				float dot = Vector3.Dot(vec1, vec2);
				float angle = (float)Math.Acos(dot);
				float adjustBy = MathHelper.ToRadians(((float)Game1.globalHelpers.random.NextDouble() * 3.0f) + 0.3f);
				if (angle > adjustBy)
				{
					slerpAmount = adjustBy / angle;
				}
				Rotation = Quaternion.Slerp(this.Rotation, this.targetRotation, slerpAmount);
			}
			else
			{
				Rotation = targetRotation;
			}
		}

		/// <summary>
		/// The model and effect come from the owner's team modulo 2, and the camera and lights from
		/// playerToDraw. The world matrix comes from the player argument's ship, not from this
		/// instance.
		/// </summary>
		public void Draw(Player player, Player playerToDraw)
		{
			m_typeIndex = this.player.team % gs_shipModels.Length;
			gs_shipEffects[m_typeIndex].CurrentTechnique = gs_shipEffects[m_typeIndex].Techniques["NormalMap_2_0"];
			gs_shipEffects[m_typeIndex].Parameters["xView"].SetValue(playerToDraw.playerCamera.viewMatrix);
			gs_shipEffects[m_typeIndex].Parameters["xProjection"].SetValue(playerToDraw.playerCamera.projectionMatrix);
			gs_shipEffects[m_typeIndex].Parameters["xCamera"].SetValue(playerToDraw.playerCamera.position);
			gs_shipEffects[m_typeIndex].Parameters["xAmbient"].SetValue(GlobalHelpers.gs_globalHelpers.m_worldAmbientColor);
			gs_shipEffects[m_typeIndex].Parameters["xDiffuseDirection"].SetValue(GlobalHelpers.gs_globalHelpers.m_worldLightSun);
			gs_shipEffects[m_typeIndex].Parameters["xDiffuse"].SetValue(GlobalHelpers.gs_globalHelpers.m_worldLightSunColor);
			gs_shipEffects[m_typeIndex].Parameters["xSpecularColor"].SetValue(gs_shipSpecularColors[m_typeIndex]);
			gs_shipEffects[m_typeIndex].Parameters["xDiffuse2Direction"].SetValue(GlobalHelpers.gs_globalHelpers.m_worldLightCluster);
			gs_shipEffects[m_typeIndex].Parameters["xDiffuse2"].SetValue(GlobalHelpers.gs_globalHelpers.m_worldLightClusterColor);
		    Game1.globalHelpers.graphics.GraphicsDevice.BlendState = BlendState.NonPremultiplied;

			foreach (ModelMesh mesh in gs_shipModels[m_typeIndex].Meshes)
			{
				foreach (Effect effect in mesh.Effects)
				{
					// Each mesh is placed by its cached bone transform followed by the ship's
					// world matrix.
					effect.Parameters["xWorld"].SetValue(gs_shipModelTransforms[m_typeIndex][mesh.ParentBone.Index] * player.ship.ShipWorld);
				}
				mesh.Draw();
			}
		}
	}
}
