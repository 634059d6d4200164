/*
 * Keeps a fixed pool of explosion effects, each with up to five child fragments, plus five
 * explosion sounds that each have one playing instance. Initialize loads the sounds and fills the
 * pool, so it must run before AddExplosion or Update touch the static instances or slots.
 * AddExplosion plays the first idle sound, starting from a random one, positioned relative to the
 * current player's ship, and then claims the first slot whose Life is zero or less. Update counts
 * every slot's life down, moves live slots and their children, and passes each live explosion to
 * ParticleSystemManager to emit flashes. A static list of ExplosionNetwork records is shared by
 * all instances.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;
using Particle3DSample;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.GamerServices;

namespace Asteroids
{
    /// <summary>
    /// One pool slot; Life decides whether the slot is free or in use.
    /// </summary>
    public class Explosion
    {
        // networking stuff
        /// Describes an explosion sent over the network.
        public struct ExplosionNetwork
        {
            /// Gets or sets the explosion position.
            public Vector3 position;
            public Vector3 velocity;
            public int    size;
            
            /// Constructor.
            public ExplosionNetwork(Vector3 inposition, Vector3 invelocity, int insize)
            {
                position = inposition;
                velocity = invelocity;
                size = insize;
            }
        }
        /// <summary>
        /// Static, so one list is shared by every explosion and every caller.
        /// </summary>
        public static List<ExplosionNetwork> gs_explosionUpdates = new List<ExplosionNetwork>();
        // end networking stuff

                // visual stuff
        const int maxChildren = 5;
        /// <summary>
        /// Holds the position from before the most recent Update step.
        /// </summary>
        public Vector3 LastPosition;
        public Vector3 Position;
        public Vector3 Velocity;
        public Vector3 Acceleration;
        public float EmitFlashFraction;
        /// <summary>
        /// Starts at -1 so a new slot counts as free; a positive value is the remaining seconds of
        /// an active explosion.
        /// </summary>
        public float Life = -1.0f;
        /// <summary>
        /// All child arrays have maxChildren entries, but only the first NumChildren are filled by
        /// AddExplosion.
        /// </summary>
        public Vector3[] ChildPosition = new Vector3[maxChildren];
        public Vector3[] ChildVelocity = new Vector3[maxChildren];
        public Vector3[] ChildAcceleration = new Vector3[maxChildren];
        public float[] ChildLife = new float[maxChildren];
        public float[] ChildEmitFlashFractions = new float[maxChildren];
        public int NumChildren;
                // end visual stuff

        // audio stuff
        static SoundEffect soundExplosion0;
        static SoundEffect soundExplosion1;
        static SoundEffect soundExplosion2;
        static SoundEffect soundExplosion3;
        static SoundEffect soundExplosion4;
        /// <summary>
        /// With one instance per clip, each clip can play only once at a time, so at most five
        /// explosion sounds overlap.
        /// </summary>
        static SoundEffectInstance soundExplosionInstance0;
        static SoundEffectInstance soundExplosionInstance1;
        static SoundEffectInstance soundExplosionInstance2;
        static SoundEffectInstance soundExplosionInstance3;
        static SoundEffectInstance soundExplosionInstance4;
        /// <summary>
        /// Each sound has its own emitter and listener, so Apply3D for one clip uses the positions
        /// given for that clip's explosion.
        /// </summary>
        static AudioEmitter explosionEmitter0 = new AudioEmitter();
        static AudioEmitter explosionEmitter1 = new AudioEmitter();
        static AudioEmitter explosionEmitter2 = new AudioEmitter();
        static AudioEmitter explosionEmitter3 = new AudioEmitter();
        static AudioEmitter explosionEmitter4 = new AudioEmitter();
        static AudioListener explosionListener0 = new AudioListener();
        static AudioListener explosionListener1 = new AudioListener();
        static AudioListener explosionListener2 = new AudioListener();
        static AudioListener explosionListener3 = new AudioListener();
        static AudioListener explosionListener4 = new AudioListener();
        // audio stuff

            static Explosion[] gs_explosionList = new Explosion[GameConstants.NumExplosions];

        /// <summary>
        /// Needs Game1.globalHelpers.Content to be ready, and replaces every pool slot through
        /// resetExplosionList.
        /// </summary>
        public static void Initialize()
        {
            //
            // audio
            soundExplosion0 = Game1.globalHelpers.Content.Load<SoundEffect>("Audio/Waves/explosion0");
            soundExplosion1 = Game1.globalHelpers.Content.Load<SoundEffect>("Audio/Waves/explosion1");
            soundExplosion2 = Game1.globalHelpers.Content.Load<SoundEffect>("Audio/Waves/explosion2");
            soundExplosion3 = Game1.globalHelpers.Content.Load<SoundEffect>("Audio/Waves/explosion3");
            soundExplosion4 = Game1.globalHelpers.Content.Load<SoundEffect>("Audio/Waves/explosion4");
            soundExplosionInstance0 = soundExplosion0.CreateInstance();
            soundExplosionInstance1 = soundExplosion1.CreateInstance();
            soundExplosionInstance2 = soundExplosion2.CreateInstance();
            soundExplosionInstance3 = soundExplosion3.CreateInstance();
            soundExplosionInstance4 = soundExplosion4.CreateInstance();

            //
            // visuals
            resetExplosionList();
        }

        /// <summary>
        /// Every slot gets a fresh Explosion with Life -1, so any explosion that was running
        /// disappears.
        /// </summary>
        public static void resetExplosionList()
        {
            for (int i = 0; i < gs_explosionList.Length; i++)
            {
                gs_explosionList[i] = new Explosion();
            }
        }

                public static void AddExplosion(Vector3 position, Vector3 velocity, int size)
                {
                    // The starting sound is random in 0 to 4.
                    int explosionSoundIndex = Game1.globalHelpers.random.Next(5);
                    
                    // play RANDOM explosion sounds
                    for (int i = 0; i < 5; i++)
                    {
                        // The loop tries all five sounds in turn from the random start, wrapping
                        // around. Example: with a start of 3 and sound 3 playing, sound 4 is
                        // tried, then 0. If all five are playing, no sound plays at all.
                        switch (explosionSoundIndex)
                        {
                            case 0:
                                if (soundExplosionInstance0.State != SoundState.Playing)
                                {
                                    // Emitter and listener are both divided by the same 50, which
                                    // keeps their layout while shrinking distances by that factor;
                                    // the listener is the current player's ship, so currentPlayer
                                    // must be set.
                                    explosionEmitter0.Position = position / 50.0f;
                                    explosionListener0.Position = Game1.globalHelpers.currentPlayer.ship.Position / 50.0f;
                                    soundExplosionInstance0.Apply3D(explosionListener0, explosionEmitter0);
                                    soundExplosionInstance0.Play();
                                    // Setting i to 5 ends the for loop after this pass, once the
                                    // index has been advanced.
                                    i = 5;
                                }
                                break;
                            case 1:
                                if (soundExplosionInstance1.State != SoundState.Playing)
                                {
                                    explosionEmitter1.Position = position / 50.0f;
                                    explosionListener1.Position = Game1.globalHelpers.currentPlayer.ship.Position / 50.0f;
                                    soundExplosionInstance1.Apply3D(explosionListener1, explosionEmitter1);
                                    soundExplosionInstance1.Play();
                                    i = 5;
                                }
                                break;
                            case 2:
                                if (soundExplosionInstance2.State != SoundState.Playing)
                                {
                                    explosionEmitter2.Position = position / 50.0f;
                                    explosionListener2.Position = Game1.globalHelpers.currentPlayer.ship.Position / 50.0f;
                                    soundExplosionInstance2.Apply3D(explosionListener2, explosionEmitter2);
                                    soundExplosionInstance2.Play();
                                    i = 5;
                                }
                                break;
                            case 3:
                                if (soundExplosionInstance3.State != SoundState.Playing)
                                {
                                    explosionEmitter3.Position = position / 50.0f;
                                    explosionListener3.Position = Game1.globalHelpers.currentPlayer.ship.Position / 50.0f;
                                    soundExplosionInstance3.Apply3D(explosionListener3, explosionEmitter3);
                                    soundExplosionInstance3.Play();
                                    i = 5;
                                }
                                break;
                            case 4:
                                if (soundExplosionInstance4.State != SoundState.Playing)
                                {
                                    explosionEmitter4.Position = position / 50.0f;
                                    explosionListener4.Position = Game1.globalHelpers.currentPlayer.ship.Position / 50.0f;
                                    soundExplosionInstance4.Apply3D(explosionListener4, explosionEmitter4);
                                    soundExplosionInstance4.Play();
                                    i = 5;
                                }
                                break;
                        }

                        // Wraps the index, so 4 becomes 0.
                        explosionSoundIndex = (explosionSoundIndex + 1) % 5;
                    }

                    // now create a visual explosion
                    foreach (Explosion e in gs_explosionList)
                    {
                        // The first free slot is claimed; when every slot is active, the explosion
                        // gets sound but no visual.
                        if (e.Life <= 0.0f) // found one to use
                        {
                            e.Position = position;
                            e.Velocity = velocity;
                            e.Life = 1.5f;
                            // Life is 1.5, so the acceleration is -velocity / 2.25; for example, a
                            // velocity of (9,0,0) gives (-4,0,0).
                            e.Acceleration = -velocity / (e.Life * e.Life);

                            // add any of the smaller explosions
                            size = Math.Min(maxChildren, size);
                            // Size is capped at 5 by the line above, and a size of 0 or less runs
                            // this loop zero times.
                            for (int i = 0; i < size; i++)
                            {
                                // Each component is in the range -0.5 to 0.5, giving a random
                                // direction inside a cube.
                                Vector3 offset = new Vector3(-0.5f + (float)ParticleSystem.gs_random.NextDouble(),
                                                             -0.5f + (float)ParticleSystem.gs_random.NextDouble(),
                                                             -0.5f + (float)ParticleSystem.gs_random.NextDouble());
                                // After normalizing, the offset has a random length of 10 to 20.
                                offset = Vector3.Normalize(offset) * (10.0f + 10.0f * (float)ParticleSystem.gs_random.NextDouble());

                                // Each child starts a tenth of its offset from the centre, which
                                // is 1 to 2 units away, and moves with the parent's velocity plus
                                // the offset.
                                e.ChildPosition[i] = e.Position + offset * 0.1f;
                                e.ChildVelocity[i] = e.Velocity + offset;
                                e.ChildAcceleration[i] = offset * -0.05f;
                                // Child lifetimes fall between 0.5 and 1.5 seconds, which can be
                                // shorter than the parent's 1.5.
                                e.ChildLife[i] = 0.5f + 1.0f * (float)ParticleSystem.gs_random.NextDouble();
                                e.NumChildren = size;
                            }

                            break;
                        }
                    }
                }

        /// <summary>
        /// Nothing changes unless globalHelpers, its networkSession and currentPlayer are all set;
        /// otherwise active explosions stay frozen.
        /// </summary>
        public static void Update(float dt)
        {
            //
            // update graphics
            if (Game1.globalHelpers != null && Game1.globalHelpers.networkSession != null && Game1.globalHelpers.currentPlayer != null)
            {
                // go through and update the life of everything
                foreach (Explosion e in gs_explosionList)
                {
                    // Free slots also have dt subtracted, but the snap to -1 below keeps their
                    // Life from drifting. Example: 0.01 minus 0.016 gives -0.006, which is reset
                    // to -1.
                    e.Life -= dt;

                    if (e.Life <= 0.0f)
                    {
                        e.Life = -1.0f;
                        continue;
                    }

                    e.LastPosition = e.Position;
                    // Velocity and Acceleration themselves are never changed here; each step adds
                    // v*dt + a*dt*dt to the position.
                    e.Position += e.Velocity * dt + e.Acceleration * dt * dt;

                    // Children move only while the parent is alive. ChildLife can go below zero
                    // here because it is not clamped.
                    for (int i=0;i<e.NumChildren;i++)
                    {
                        e.ChildPosition[i] += e.ChildVelocity[i] * dt + e.ChildAcceleration[i] * dt * dt;
                        e.ChildLife[i] -= dt;
                    }

                    // Called once per live explosion on each Update, with the same dt.
                    ParticleSystemManager.EmitExplosionFlashes(e, dt);
                }
            }
        }
    }
}
