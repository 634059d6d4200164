/*
 * Keeps a fixed pool of missiles in a shared static array and moves, steers, draws and collides
 * them each frame. Firing starts in AddMissileLocal, which allows one active missile per player
 * and, on the host, calls AddMissileServer to claim the first inactive slot and add its index to
 * gs_updateMissiles. Clients instead overwrite slots by index through UpdateClientMissile. Update
 * burns down lifetime, speeds up, homes on a live target through PointTowardsVector3 and emits
 * smoke, while the intersection methods retire a missile on a hit. Initialize must run before the
 * pool is used, and LoadContent before DrawMissles.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Particle3DSample;
#endregion

namespace Asteroids
{

	public class Missile
	{
		public Vector3 position;
		/// <summary>
		/// Position before the latest Update step; the collision tests measure their reach with the
		/// length of that step.
		/// </summary>
		public Vector3 lastPosition;
		public Vector3 direction;
		public Quaternion rotation;
		public Vector3 origin;
		public float speed;
		public bool isActive;
		public float range;
		public int playerId;
		/// <summary>
		/// Set to 3 on firing and by SetInactive; Damage retires the missile once this reaches zero
		/// or below.
		/// </summary>
		public float hitpoints;
		/// <summary>
		/// Homing target, or null to fly straight; Update clears it once the ship goes inactive.
		/// </summary>
		public Ship targetShip;
		/// <summary>
		/// Seconds left to fly; set to 10 on firing and on each client update, counted down in
		/// Update.
		/// </summary>
		public float lifeTime;
		public float smokeFraction;

		/// <summary>
		/// Fixed pool of GameConstants.NumMissiles entries whose slots are reused; a slot index
		/// names the same missile on host and clients in UpdateClientMissile.
		/// </summary>
		public static Missile[] missileList;
		public static Model gs_missleModel;

		/// <summary>
		/// Absolute bone transforms of the model, indexed by bone index, filled once by
		/// LoadContent.
		/// </summary>
		public static Matrix[] gs_modelTransform;
		static public BasicEffect gs_missEffect;

		/// <summary>
		/// Sector of the latest position, computed only on the host while a sector map exists.
		/// </summary>
		public int lastSectorMapIndex = 0;
		public static void Initialize()
		{
			// Every slot gets an object up front, so later code can read any entry without a null
			// check.
			missileList = new Missile[GameConstants.NumMissiles];
			for (int i = 0; i <GameConstants.NumMissiles; i++ )
				missileList[i] = new Missile();
		}

		/// <summary>
		/// Comparison that puts active missiles first and orders missiles of equal activity by
		/// sector index, e.g. active sector 2, then active sector 5, then any inactive one; it fits
		/// Array.Sort with a Comparison delegate.
		/// </summary>
		public static int SectorSort(Missile lhs, Missile rhs)
		{

			if(lhs.isActive == rhs.isActive)
				return lhs.lastSectorMapIndex.CompareTo(rhs.lastSectorMapIndex);
			else if(lhs.isActive)
				return -1;
			else
				return 1;
		}

		public static void LoadContent(ContentManager content)
		{
			// Load the missile model
			gs_missleModel = content.Load<Model>("Models\\Missile\\Missile");
			gs_modelTransform = new Matrix[gs_missleModel.Bones.Count];
			gs_missleModel.CopyAbsoluteBoneTransformsTo(gs_modelTransform);
		} 

		/// <summary>
		/// Draws each active missile with the shared model. The first active missile sets lighting,
		/// view, projection and specular power on every effect; later ones only replace World,
		/// because the same effect objects are reused and keep the earlier settings.
		/// </summary>
		public static void DrawMissles(Player player)
		{
			Vector3 gradColor = new Vector3(GlobalHelpers.gs_globalHelpers.m_worldAmbientColor.X, GlobalHelpers.gs_globalHelpers.m_worldAmbientColor.Y, GlobalHelpers.gs_globalHelpers.m_worldAmbientColor.Z);
			bool first = false;
			foreach (Missile missile in Missile.missileList)
			{
				if (missile.isActive)
				{
					// Scale by 5, then rotate, then move to the missile's position; XNA uses row
					// vectors, so the leftmost matrix applies first.
					Matrix mat = Matrix.CreateScale(5.0f) * Matrix.CreateFromQuaternion(missile.rotation) * Matrix.CreateTranslation(missile.position);

					foreach (ModelMesh mesh in Missile.gs_missleModel.Meshes)
					{
						foreach (BasicEffect effect in mesh.Effects)
						{
							if (!first)
							{
								effect.EnableDefaultLighting();
								// The bone transform places each mesh within the model before the
								// missile's own world matrix.
								effect.World = Missile.gs_modelTransform[mesh.ParentBone.Index] * mat;
								effect.View = player.playerCamera.viewMatrix;
								effect.Projection = player.playerCamera.projectionMatrix;
								effect.SpecularPower = 1.0e4f;
								continue;
							}
							effect.World = Missile.gs_modelTransform[mesh.ParentBone.Index] * mat;
						}
						mesh.Draw();
					}
					first = true;
				}
			}
		}

		/// <summary>
		/// Overwrites pool slot index with state received from the network. A tarId of -1 clears
		/// the target; any other value looks up that player's ship. Lifetime is reset to 10 seconds
		/// on every call.
		/// </summary>
		public static void UpdateClientMissile(int index, bool active, int mId, Vector3 mPos, Quaternion mRot, float mSpeed, int tarId)
		{
			Missile missile = Missile.missileList[index];
			missile.isActive = active;

			missile.playerId = mId;
			missile.position = mPos;
			missile.rotation = mRot;
			missile.speed = mSpeed;
			if (tarId == -1)
				missile.targetShip = null;
			else
			{
				Player targetPlayer = Game1.globalHelpers.FindPlayerByID(tarId);
				missile.targetShip = targetPlayer.ship;
			}
			missile.lifeTime = 10.0f;
		}

		/// <summary>
		/// Refuses when the player already has an active missile. Otherwise it sets
		/// localFireMissile and, only on the host, spawns the missile at once through
		/// AddMissileServer; on a client it returns true without spawning anything here.
		/// </summary>
		public static bool AddMissileLocal(Player player, Ship targetShip)
		{
			foreach (Missile missile in Missile.missileList)
			{
				if (missile.isActive && missile.playerId == player.playerId)
					return false;
			}
			Game1.globalHelpers.localFireMissile = true;
			if (Game1.globalHelpers.networkSession.IsHost)
			{
				AddMissileServer(player, targetShip);
			}
			return true;
		}

		/// <summary>
		/// Spawns a missile in the first inactive slot, returning false if the player already has
		/// one active or every slot is busy.
		/// </summary>
		public static bool AddMissileServer(Player player, Ship targetShip)
		{
			Ship ship = player.ship;
			foreach (Missile missile in Missile.missileList)
			{
				if (missile.isActive && missile.playerId == player.playerId)
					return false;
			}

			int index = -1;
			for (int i = 0; i < Missile.missileList.Length; i++)
			{
				if (!Missile.missileList[i].isActive)
				{
					index = i;
					break;
				}
			}
			if (index == -1)
				return false;

				Missile fireMissile = Missile.missileList[index];
				fireMissile.speed = ship.Speed;
				fireMissile.isActive = true;
				fireMissile.targetShip = targetShip;
				// Launch point in ship space: 5.5 to one side, below, and ahead along -Z.
				// missileSide flips sign after each shot, so launches alternate, e.g. +5.5 then
				// -5.5.
				fireMissile.position = new Vector3(ship.missileSide*5.5f, -3.0f, -5.0f);
			ship.missileSide *= -1.0f;

				// The offset is rotated into the ship's facing before the ship position is added.
				fireMissile.position = Vector3.Transform(fireMissile.position, ship.Rotation);
				fireMissile.rotation = ship.Rotation;
				fireMissile.position += ship.Position;
				fireMissile.playerId = player.playerId;
			fireMissile.lifeTime = 10.0f;
			fireMissile.hitpoints = 3f;

			Missile.gs_updateMissiles.Add(index);
			if (Game1.globalHelpers.networkSession.IsHost)
			{
				if (Game1.globalHelpers.m_serverClass.m_sectorMap != null)
					fireMissile.lastSectorMapIndex = SectorMap.GetMySectorIndex(fireMissile.position);
			}
			return true;
		}

		/// <summary>
		/// Restores hitpoints so the slot is ready for its next launch.
		/// </summary>
		public void SetInactive()
		{
			this.isActive = false;
			this.hitpoints = 3f;
		}

		/// <summary>
		/// E.g. 3 hitpoints taking 2 then 1 damage reach 0 and the missile retires.
		/// </summary>
		public void Damage(float damage)
		{
			this.hitpoints = this.hitpoints - damage;
			if (this.hitpoints <= 0f)
			{
				this.isActive = false;
			}
		}

		public static List<int> gs_updateMissiles = new List<int>();

		public static void Update(float dt)
		{
			foreach (Missile missile in Missile.missileList)
			{
				if (missile.isActive)
				{
					missile.lifeTime -= dt;
					if (missile.lifeTime <= 0f)
					{
						missile.isActive = false;
					}
					else
					{
						// Accelerates at 72.5 units per second squared up to 246.5; e.g. 200 with
						// dt 0.1 becomes 207.25.
						missile.speed = Math.Min(missile.speed + dt * 145f * 0.5f, 246.5f);
						// Saved before moving so the collision tests can use the step just taken.
						missile.lastPosition = missile.position;
						// Heading is read before steering, so this frame's turn affects movement
						// only from the next frame.
						Vector3 dir = Vector3.Transform(Vector3.Forward, missile.rotation);
						if ((missile.targetShip != null) && !missile.targetShip.isActive)
						{
							missile.targetShip = null;
						}
						if (missile.targetShip != null)
						{
							// Aims 10 units ahead of the target along its forward axis, turning by
							// a bounded amount per frame.
							missile.PointTowardsVector3(missile.targetShip.Position + (Vector3.Transform(Vector3.Forward, missile.targetShip.Rotation) * 10f), 0.1f, dt);
						}
						missile.position += (dir * missile.speed) * dt;
						if (Game1.globalHelpers.networkSession.IsHost)
						{
							if (Game1.globalHelpers.m_serverClass.m_sectorMap != null)
								missile.lastSectorMapIndex = SectorMap.GetMySectorIndex(missile.position);
						}
						ParticleSystemManager.EmitMissileSmokeTrail(missile, dt);
					}
				}
			}
		}

		/// <summary>
		/// Casts a ray from lastPosition along the heading and tests the asteroid's outer sphere
		/// first, then its per-type collision spheres. A hit counts only within the length of the
		/// last step, compared squared to avoid a square root. On a hit it retires the missile and
		/// adds a local explosion plus an entry in gs_explosionUpdates.
		/// </summary>
		public void IntersectAsteroid(Asteroid other)
		{
			Ray ray = new Ray(lastPosition, Vector3.Transform(Vector3.Forward, rotation));
			float? distance = other.boundSph.Intersects(ray);
			if (distance.HasValue)
			{
				float distanceSquared = Vector3.DistanceSquared(lastPosition, position);
				distance = other.boundSph.Intersects(ray);
				if (distance * distance < distanceSquared)
				{
					int csize = Asteroid.gs_asteroidCollisionSpheres[other.m_typeIndex].Length;
					bool intersect = false;
					for (int i = 0; (i < csize) && !intersect; i++)
					{
						BoundingSphere bounds = Asteroid.gs_asteroidCollisionSpheres[other.m_typeIndex][i];
						// Moves each collision sphere into world space through the asteroid's
						// scale, rotation and center, with its radius scaled by twice the asteroid
						// size.
						bounds.Center = other.boundSph.Center + Vector3.Transform(bounds.Center, other.modelScaleTransform * Matrix.CreateFromQuaternion(other.rotation));
						bounds.Radius *= other.size * 2.0f;
						float? sphereDistance = bounds.Intersects(ray);
						intersect = (sphereDistance.HasValue) && (sphereDistance * sphereDistance < distanceSquared);
					}
					if (intersect)
					{
						isActive = false;
						Explosion.AddExplosion(position, Vector3.Zero, 0);
						Explosion.gs_explosionUpdates.Add(new Explosion.ExplosionNetwork(position, Vector3.Zero, 0));
					}
				}
			}
		}

		/// <summary>
		/// The ray starts at the current position. Its reach is ten times the squared step length,
		/// about 3.16 step lengths. On a hit the damage is credited to the missile's owner. An
		/// AI-controlled ship checks for a crash whether or not it was hit.
		/// </summary>
		public void IntersectShip(Ship other)
		{
			Ray ray = new Ray(position, Vector3.Transform(Vector3.Forward, rotation));
			float? distance = other.Bounds.Intersects(ray);
			if (distance.HasValue)
			{
				float distanceSquared = Vector3.DistanceSquared(lastPosition, position) * 10.0f;
				distance = other.Bounds.Intersects(ray);
				if (distance * distance < distanceSquared)
				{
					isActive = false;
					Player player = Game1.globalHelpers.FindPlayerByID(playerId);
					other.Damage(GameConstants.MissileDamage, player);
					Explosion.AddExplosion(position, Vector3.Zero, 0);
				}
			}
			if (other.player.isAI)
			{
				other.player.ship.AICheckForImminentCrash(ray.Position);
			}
		}

		/// <summary>
		/// CreateLookAt from the origin gives a view matrix. Its translation is zero, so
		/// transposing it yields the world rotation of an object facing targetvec with the current
		/// up axis. At 1 or more it snaps to that rotation. Below 1 the turn is capped at 45
		/// degrees per second: with dt 0.1 the cap is 4.5 degrees, so a 30-degree gap replaces
		/// slerpAmount with 0.15.
		/// </summary>
		public void PointTowardsVector3(Vector3 targetvec, float slerpAmount, float dt)
		{
			Vector3 dir = targetvec-position;
			Vector3 up = Vector3.Transform(Vector3.Up, rotation);
			Matrix lookAt = Matrix.CreateLookAt(Vector3.Zero, dir, up);
			lookAt = Matrix.Transpose(lookAt);
			Quaternion q = Quaternion.CreateFromRotationMatrix(lookAt);
			if (slerpAmount < 1.0f)
			{
				Vector3 v1 = Vector3.Transform(Vector3.Forward, this.rotation);
				Vector3 v2 = Vector3.Transform(Vector3.Forward, q);
				v1.Normalize();
				v2.Normalize();
				float dot = Vector3.Dot(v1, v2);
				float angle = (float)Math.Acos(dot);
				float maxAngle = MathHelper.ToRadians(dt * 45.0f);
				if (angle > maxAngle)
				{
					slerpAmount = maxAngle / angle;
				}
				this.rotation = Quaternion.Slerp(this.rotation, q, slerpAmount);
			}
			else
			{
				this.rotation = q;
			}
		}


	}
}
