/*
 * Defines the per-vertex GPU layout of particle quads and builds four tables of random sprite
 * parameters for missile trails and explosions. The vertex declaration maps each field to a byte
 * offset and shader semantic, carrying velocity and acceleration in the Normal and Tangent slots.
 * RandomSprite.Init fills 100 entries per table from ParticleSystem.gs_random, so that generator
 * must exist first, and Init must run before any table is read.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using Microsoft.Xna.Framework;
using Asteroids;

namespace Particle3DSample
{
	public struct ParticleVertex
	{
		public Byte4 Corner;                // Which corner of the quad does this vertex represent?
		public Vector3 Position;            // Position on the sphere where the quad is attached
		public Vector3 Velocity;            // Start velocity of this particle
		public Vector3 Acceleration;        // Acceleration of this particle
		public Color Random;                // Per-particle random values
		public Color StartColor;            // Color & alpha at the start of the particle's life
		public Color EndColor;              // Color & alpha at the end of the particle's life
		public float Time;                  // Age of the particle (in seconds)

		/// <summary>
		/// 14 four-byte units: Byte4 (1), three Vector3 (9), three Color (3) and one float (1) give
		/// 56 bytes, matching the last offset 52 plus 4.
		/// </summary>
		public const int SizeInBytes = sizeof(float) * 14;
		/// <summary>
		/// Offsets follow field order: Corner at 0, Position 4, Velocity 16, Acceleration 28, the
		/// three colors at 40, 44 and 48, Time at 52. The colors use Color usage indices 0 to 2 in
		/// the order Random, StartColor, EndColor.
		/// </summary>
		public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration
		(
			new VertexElement(0, VertexElementFormat.Byte4, VertexElementUsage.Position, 0),
			new VertexElement(4, VertexElementFormat.Vector3, VertexElementUsage.Position, 1),
			new VertexElement(16, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
			new VertexElement(28, VertexElementFormat.Vector3, VertexElementUsage.Tangent, 0),
			new VertexElement(40, VertexElementFormat.Color, VertexElementUsage.Color, 0),
			new VertexElement(44, VertexElementFormat.Color, VertexElementUsage.Color, 1),
			new VertexElement(48, VertexElementFormat.Color, VertexElementUsage.Color, 2),
			new VertexElement(52, VertexElementFormat.Single, VertexElementUsage.TextureCoordinate, 0)
		);
	}
	/// <summary>
	/// Instances live only in the four static tables filled by Init.
	/// </summary>
	public struct RandomSprite
	{
		/// <summary>
		/// Position and velocity offsets; their ranges differ per table.
		/// </summary>
		public Vector3 dPosStart;
		public Vector3 dVel;
		public Color start;
		public Color end;
		public float sizeStart;
		public float sizeEnd;
		/// <summary>
		/// Drawn from [0, 1).
		/// </summary>
		public float rotation;
		/// <summary>
		/// Puffs and smoke use 0 to 3, trail flashes 6, explosion flashes 7 or 8.
		/// </summary>
		public int spriteNumber;
		public static RandomSprite[] gs_puffs;
		public static RandomSprite[] gs_flashes;
		public static RandomSprite[] gs_explosionFlashes;
		public static RandomSprite[] gs_explosionSmoke;

		public static void Init()
		{
			// Create random parameters for missile trails
			gs_puffs = new RandomSprite[100];
			for (int i = 0; i < 100; i++)
			{
				// Trail puffs start within ±0.5 of the emission point per axis and drift up to ±2
				// per axis.
				gs_puffs[i].dPosStart.X = -(0.5f) + (float)ParticleSystem.gs_random.NextDouble();
				gs_puffs[i].dPosStart.Y = -(0.5f) + (float)ParticleSystem.gs_random.NextDouble();
				gs_puffs[i].dPosStart.Z = -(0.5f) + (float)ParticleSystem.gs_random.NextDouble();
				gs_puffs[i].dVel.X = -(2.0f) + 4.0f * (float)ParticleSystem.gs_random.NextDouble();
				gs_puffs[i].dVel.Y = -(2.0f) + 4.0f * (float)ParticleSystem.gs_random.NextDouble();
				gs_puffs[i].dVel.Z = -(2.0f) + 4.0f * (float)ParticleSystem.gs_random.NextDouble();
				// Gray 0.2 to 1.0 at start and 0.1 to 0.9 at end; alpha falls from 0.6–1.0 to
				// 0.1–0.4.
				float grayVal = 0.2f + 0.8f * (float)ParticleSystem.gs_random.NextDouble();
				float endGrayVal = 0.1f + 0.8f * (float)ParticleSystem.gs_random.NextDouble();
				// FromNonPremultiplied multiplies RGB by alpha, e.g. gray 0.5 at alpha 0.8 stores
				// 0.4.
				gs_puffs[i].start = Color.FromNonPremultiplied(new Vector4(grayVal, grayVal, grayVal, 0.6f + 0.4f * (float)ParticleSystem.gs_random.NextDouble()));
				gs_puffs[i].end = Color.FromNonPremultiplied(new Vector4(endGrayVal, endGrayVal, endGrayVal, 0.1f + 0.3f * (float)ParticleSystem.gs_random.NextDouble()));
				gs_puffs[i].sizeStart = 0.075f + 0.05f * (float)ParticleSystem.gs_random.NextDouble();
				gs_puffs[i].sizeEnd = 0.05f + 0.125f * (float)ParticleSystem.gs_random.NextDouble();
				gs_puffs[i].rotation = (float)ParticleSystem.gs_random.NextDouble();
				// Cycles sprites 0, 1, 2, 3 across the table.
				gs_puffs[i].spriteNumber = i % 4;
			}
			gs_flashes = new RandomSprite[100];
			for (int i = 0; i < 100; i++)
			{
				// Trail flashes stay within ±0.1 of the emission point and drift up to ±1 per
				// axis.
				gs_flashes[i].dPosStart.X = -(0.1f) + 0.2f *(float)ParticleSystem.gs_random.NextDouble();
				gs_flashes[i].dPosStart.Y = -(0.1f) + 0.2f *(float)ParticleSystem.gs_random.NextDouble();
				gs_flashes[i].dPosStart.Z = -(0.1f) + 0.2f *(float)ParticleSystem.gs_random.NextDouble();
				gs_flashes[i].dVel.X = -(1.0f) + 2.0f * (float)ParticleSystem.gs_random.NextDouble();
				gs_flashes[i].dVel.Y = -(1.0f) + 2.0f * (float)ParticleSystem.gs_random.NextDouble();
				gs_flashes[i].dVel.Z = -(1.0f) + 2.0f * (float)ParticleSystem.gs_random.NextDouble();
				// Vector4 is (R, G, B, A): grayVal feeds red, rVal (half to all of grayVal) green,
				// a quarter blue. E.g. grayVal 0.9 with the lowest factor gives (0.9, 0.45,
				// 0.225).
				float grayVal = 0.8f + 0.2f * (float)ParticleSystem.gs_random.NextDouble();
				float rVal = grayVal * (0.5f + 0.5f*(float)ParticleSystem.gs_random.NextDouble());
				float bVal = grayVal * 0.25f;
				gs_flashes[i].start = Color.FromNonPremultiplied(new Vector4(grayVal, rVal, bVal, 0.6f + 0.4f * (float)ParticleSystem.gs_random.NextDouble()));
				gs_flashes[i].end = Color.FromNonPremultiplied(new Vector4(grayVal, rVal, bVal, 0.2f + 0.3f * (float)ParticleSystem.gs_random.NextDouble()));
				gs_flashes[i].sizeStart = 0.125f + 0.125f * (float)ParticleSystem.gs_random.NextDouble();
				gs_flashes[i].sizeEnd = 0.175f + 0.175f * (float)ParticleSystem.gs_random.NextDouble();
				gs_flashes[i].rotation = (float)ParticleSystem.gs_random.NextDouble();
				gs_flashes[i].spriteNumber = 6;
			}
			// Create random parameters for explosion flashes
			gs_explosionFlashes = new RandomSprite[100];
			for (int i = 0; i < 100; i++)
			{
				// Explosion flashes spread ±4 per axis and fly up to ±8.
				gs_explosionFlashes[i].dPosStart.X = -(4.0f) + 8.0f * (float)ParticleSystem.gs_random.NextDouble();
				gs_explosionFlashes[i].dPosStart.Y = -(4.0f) + 8.0f * (float)ParticleSystem.gs_random.NextDouble();
				gs_explosionFlashes[i].dPosStart.Z = -(4.0f) + 8.0f * (float)ParticleSystem.gs_random.NextDouble();
				gs_explosionFlashes[i].dVel.X = -(8.0f) + 16.0f * (float)ParticleSystem.gs_random.NextDouble();
				gs_explosionFlashes[i].dVel.Y = -(8.0f) + 16.0f * (float)ParticleSystem.gs_random.NextDouble();
				gs_explosionFlashes[i].dVel.Z = -(8.0f) + 16.0f * (float)ParticleSystem.gs_random.NextDouble();

				// Even entries get sprite 7 and odd ones 8, so the two alternate.
				int id = 7 + (i % 2);
				if (id == 7)
				{
					float grayVal = 0.8f + 0.2f * (float)ParticleSystem.gs_random.NextDouble();
					float rVal = grayVal * 0.75f;
					float bVal = grayVal * 0.25f;

					float gVal = Math.Min(grayVal, rVal);
					// Red gets grayVal, green three quarters, blue a quarter; alpha drops from
					// 0.8–1.0 to 0.6–0.9.
					gs_explosionFlashes[i].start = Color.FromNonPremultiplied(new Vector4(grayVal, rVal, bVal, 0.8f + 0.2f * (float)ParticleSystem.gs_random.NextDouble()));
					gs_explosionFlashes[i].end = Color.FromNonPremultiplied(new Vector4(grayVal, rVal, bVal, 0.6f + 0.3f * (float)ParticleSystem.gs_random.NextDouble()));
				}
				else
				{
					// Sprite 8 entries are pure white, fading from alpha 0.8–1.0 to 0.5–0.7.
					float brightVal = 0.8f + 0.2f * (float)ParticleSystem.gs_random.NextDouble();
					float dimVal = 0.5f + 0.2f * (float)ParticleSystem.gs_random.NextDouble();
					gs_explosionFlashes[i].start = Color.FromNonPremultiplied(new Vector4(1.0f, 1.0f, 1.0f, brightVal));
					gs_explosionFlashes[i].end = Color.FromNonPremultiplied(new Vector4(1.0f, 1.0f, 1.0f, dimVal));
				}
				// Start size 0.5 to 1.0, end size 0.8 to 1.0.
				gs_explosionFlashes[i].sizeStart = 0.5f + 0.5f * (float)ParticleSystem.gs_random.NextDouble();
				gs_explosionFlashes[i].sizeEnd = 0.8f + 0.2f * (float)ParticleSystem.gs_random.NextDouble();
				gs_explosionFlashes[i].rotation = (float)ParticleSystem.gs_random.NextDouble();
				gs_explosionFlashes[i].spriteNumber = id;
			}
			gs_explosionSmoke = new RandomSprite[100];
			for (int i = 0; i < 100; i++)
			{
				// Explosion smoke spreads ±8 per axis and drifts up to ±3.
				gs_explosionSmoke[i].dPosStart.X = -(8.0f) + 16.0f * (float)ParticleSystem.gs_random.NextDouble();
				gs_explosionSmoke[i].dPosStart.Y = -(8.0f) + 16.0f * (float)ParticleSystem.gs_random.NextDouble();
				gs_explosionSmoke[i].dPosStart.Z = -(8.0f) + 16.0f * (float)ParticleSystem.gs_random.NextDouble();
				gs_explosionSmoke[i].dVel.X = -(3.0f) + 6.0f * (float)ParticleSystem.gs_random.NextDouble();
				gs_explosionSmoke[i].dVel.Y = -(3.0f) + 6.0f * (float)ParticleSystem.gs_random.NextDouble();
				gs_explosionSmoke[i].dVel.Z = -(3.0f) + 6.0f * (float)ParticleSystem.gs_random.NextDouble();
				// Gray starts at 0.3 to 1.0 and darkens to 0.2 to 0.6.
				float grayVal = 0.3f + 0.7f * (float)ParticleSystem.gs_random.NextDouble();
				float darkVal = 0.2f + 0.4f * (float)ParticleSystem.gs_random.NextDouble();
				gs_explosionSmoke[i].start = Color.FromNonPremultiplied(new Vector4(grayVal, grayVal, grayVal, 0.4f + 0.3f * (float)ParticleSystem.gs_random.NextDouble()));
				gs_explosionSmoke[i].end = Color.FromNonPremultiplied(new Vector4(darkVal, darkVal, darkVal, 0.2f + 0.3f * (float)ParticleSystem.gs_random.NextDouble()));
				gs_explosionSmoke[i].sizeStart = 0.5f + 0.5f * (float)ParticleSystem.gs_random.NextDouble();
				// End size is fixed at 1.0 while start size is 0.5 to 1.0, so smoke never ends
				// smaller than it starts.
				gs_explosionSmoke[i].sizeEnd = 1.0f;
				gs_explosionSmoke[i].rotation = (float)ParticleSystem.gs_random.NextDouble();
				gs_explosionSmoke[i].spriteNumber = i % 4;
			}
		}
	}
}
