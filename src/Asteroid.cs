/*
 * Keeps a fixed pool of asteroids and comets in static arrays, spawns them on spheres around the
 * origin, moves and spins them, bounces overlapping pairs, and draws them with hardware
 * instancing. LoadContent must run first. It fills eight per-type tables (models, cloned effects,
 * textures, bone transforms and collision spheres), all indexed by m_typeIndex 0 to 7, where 7 is
 * the glowing comet, and it allocates every pool slot. ResetAstroids then calls Initialize on
 * inactive slots and queues their indices in gs_updateAsteroids. Each frame Update moves active
 * slots, and Intersect bounces a pair when called and flags both serverDirty. DrawAsteroids
 * rebuilds per-type world matrices and streams them through one shared dynamic vertex buffer.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

using Particle3DSample;

using System;

namespace Asteroids
{
    // Point of 'CompareTo(...)' is performance to sort everything into model order,
    // for beneficial hardware instancing draw order.
    public class Asteroid: IComparable<Asteroid>
    {
        /// <summary>
        /// The per-type tables below are all indexed by m_typeIndex, 0 to 7, and filled by
        /// LoadContent; slot 7 holds the comet.
        /// </summary>
        public static  Model[]           gs_astModels;           // The 3D model to draw.
        public static ModelMeshPart[]    gs_astMeshParts;
        /// <summary>
        /// Absolute bone transforms per type, copied once at load. DrawAsteroids passes the entry
        /// for each mesh's parent bone as the effect's World matrix, while each asteroid's own
        /// placement comes from the instance stream.
        /// </summary>
        public static  Matrix[][]        gs_astModelTransforms;
        /// <summary>
        /// One clone of the instancing effect per type, so each can carry its own textures and
        /// technique; every mesh part of that type's model is pointed at its clone.
        /// </summary>
        public static  Effect[]          gs_astEffects;
        public static  Texture2D[]       gs_astColorTextures;
        public static  Texture2D[]       gs_astNormalTextures;
        public static  Vector4[]         gs_astSpecularColors;
        public static  Vector4           gs_astAmbientColor;

        /// <summary>
        /// Fixed pool of every asteroid and comet. Entries stay null until LoadContent allocates
        /// them, and ResetAstroids reserves slots 0 to NumComets-1 for comets.
        /// </summary>
        public static Asteroid [] gs_asteroidList = new Asteroid [GameConstants.NumAsteroids];
        /// <summary>
        /// Indices of slots that ResetAstroids has just initialised, appended in order;
        /// gs_updateAsteroidsCount is the number of valid entries and is not reset anywhere in this
        /// class.
        /// </summary>
        public static int []  gs_updateAsteroids = new int [GameConstants.NumAsteroids];
        public static int     gs_updateAsteroidsCount = 0;

        /// <summary>
        /// True until the first ResetAstroids finishes; while true, Initialize scatters asteroids
        /// at random radii from 500 to 1798 instead of at PlayfieldSizeRoid.
        /// </summary>
        public static bool    gs_firstRoidSpawn = true;

        /// <summary>
        /// Per-type clusters of spheres in model space, with centres multiplied by 9 at load; types
        /// 0 to 7 have 12, 4, 9, 4, 7, 9, 5 and 1 spheres.
        /// </summary>
        public static  BoundingSphere[][] gs_asteroidCollisionSpheres; // Collision spheres for physics.

        /// <summary>
        /// Selects the row in every per-type table. Initialize sets 7 for comets, 0 for the rare
        /// large rock, and otherwise 1 to 5.
        /// </summary>
        public int m_typeIndex;

        /// <summary>
        /// Uniform scale of 2 * size, applied first when the instance world matrix is built, before
        /// rotation and translation.
        /// </summary>
        public Matrix              modelScaleTransform;

        public Quaternion rotation;                         // Current rotation of the asteroid.
        /// <summary>
        /// Spin step that Update applies through Slerp weighted by dt, so it acts roughly as the
        /// rotation gained per second.
        /// </summary>
        public Quaternion dRot;                             // Current angular rotation of the asteroid.

        public Vector3 velocity;                            // Velocity of the asteroid.

        /// <summary>
        /// Holds the velocity from before the pull, to be restored when the asteroid turns back
        /// inside the boundary; only its length is reused, not its direction.
        /// </summary>
        public Vector3 velocityOrig;                        // Stored velocity for repeatable deceleration near origin.

        public bool    decelerating = false;                // True while the asteroid is being slowed down.

        /// <summary>
        /// Integer mass used by Intersect's bounce and push-apart weighting, and also the starting
        /// hitpoints and the draw scale factor; Initialize always makes it at least 1.
        /// </summary>
        public int     size;

        // Need 8 matrix arrays, all put into instanceVertexBuffer

        public  static Matrix[][]               instanceGroup = new Matrix[8][];

        /// <summary>
        /// Four Vector4 elements tagged BlendWeight 0 to 3 make up 16 floats, which is one Matrix
        /// per instance and matches the Matrix[] handed to SetData.
        /// </summary>
        private static VertexDeclaration        instanceVertexDeclaration = new VertexDeclaration
            (
              new VertexElement(sizeof(float) *  0, VertexElementFormat.Vector4,VertexElementUsage.BlendWeight, 0),
              new VertexElement(sizeof(float) *  4, VertexElementFormat.Vector4,VertexElementUsage.BlendWeight, 1),
              new VertexElement(sizeof(float) *  8, VertexElementFormat.Vector4,VertexElementUsage.BlendWeight, 2),
              new VertexElement(sizeof(float) * 12, VertexElementFormat.Vector4,VertexElementUsage.BlendWeight, 3)
            );

        /// <summary>
        /// A single buffer shared by all eight types. It is refilled with Discard before each
        /// type's draw and is recreated only when a type needs more instances than it holds.
        /// </summary>
        public static DynamicVertexBuffer       instanceVertexBuffer;

        // Sector map storage.

        public int lastSectorMapIndex;

        // Non-static data for one roid.

        public BoundingSphere boundSph;

        /// <summary>
        /// Only active slots are moved, bounced or drawn; ResetAstroids respawns the slots where
        /// this is false.
        /// </summary>
        public bool           isActive;                     // Activity status.
        public float          hitpoints;                    // Object hitpoints.
        /// <summary>
        /// Set when Update gives the asteroid a new heading or Intersect bounces it; nothing in
        /// this class clears it.
        /// </summary>
        public bool           serverDirty;                  // Server modified state.
    
        public float          dist2;
        public bool           viewCulled;                   // Passed camera frustum culling test?

        /// <summary>
        /// Orders by model type first and then by ascending dist2. For example, a type 2 rock with
        /// dist2 50 sorts before a type 3 rock with dist2 5, and two type 3 rocks with dist2 50 and
        /// 20 come out as 20, then 50.
        /// </summary>
        public int CompareTo
        (Asteroid rhs)
        {
            int res = m_typeIndex.CompareTo(rhs.m_typeIndex);
            if (res == 0)
            {
                res = dist2.CompareTo(rhs.dist2);
            }
            return res;
        }

        /// <summary>
        /// Comparison for sorting by ascending sector index; slots that Initialize left at -1 (when
        /// not host) sort first.
        /// </summary>
        public static int SectorSort
        (Asteroid lhs, Asteroid rhs)
        {
            return lhs.lastSectorMapIndex.CompareTo(rhs.lastSectorMapIndex);
        }

        /// <summary>
        /// Must run before ResetAstroids, Update or DrawAsteroids, since they rely on the pool
        /// entries, models and effects created here.
        /// </summary>
        public static void LoadContent
        (ContentManager content)
        {
            // Loaded once and cloned per type below, so setting a parameter on one type's effect
            // does not change the others.
            Effect asteroidEffect = content.Load<Effect>("Models/Asteroids/InstancedModel");

            gs_astModels           = new Model[8];
            gs_asteroidCollisionSpheres = new BoundingSphere[8][];
            gs_astModelTransforms  = new Matrix[8][];
            gs_astEffects          = new Effect[8];
            gs_astColorTextures    = new Texture2D[8];
            gs_astNormalTextures   = new Texture2D[8];
            gs_astSpecularColors   = new Vector4[8];
            gs_astAmbientColor     = new Vector4(0.1f, 0.1f, 0.1f, 1);

            // Asteroid one

            gs_asteroidCollisionSpheres[0] = new BoundingSphere[12];

            // Centres are multiplied by 9 here, while radii are used as written.
            gs_asteroidCollisionSpheres[0][0].Center = new Vector3(-0.106f,  0.176f,  0.179f) * 9.0f;
            gs_asteroidCollisionSpheres[0][0].Radius =  1.737f;

            gs_asteroidCollisionSpheres[0][1].Center = new Vector3( 0.115f,  0.042f, -0.009f) * 9.0f;
            gs_asteroidCollisionSpheres[0][1].Radius =  2.223f;

            gs_asteroidCollisionSpheres[0][2].Center = new Vector3(-0.198f, -0.206f, -0.214f) * 9.0f;
            gs_asteroidCollisionSpheres[0][2].Radius =  0.90000004f;

            gs_asteroidCollisionSpheres[0][3].Center = new Vector3( 0.035f,  0.094f, -0.198f) * 9.0f;
            gs_asteroidCollisionSpheres[0][3].Radius =  1.53f;

            gs_asteroidCollisionSpheres[0][4].Center = new Vector3(-0.186f, -0.035f, -0.026f) * 9.0f;
            gs_asteroidCollisionSpheres[0][4].Radius =  1.431f;

            gs_asteroidCollisionSpheres[0][5].Center = new Vector3( 0.004f,  0.222f, -0.072f) * 9.0f;
            gs_asteroidCollisionSpheres[0][5].Radius =  1.53f;

            gs_asteroidCollisionSpheres[0][6].Center = new Vector3( 0.114f, -0.062f, -0.007f) * 9.0f;
            gs_asteroidCollisionSpheres[0][6].Radius =  2.223f;

            gs_asteroidCollisionSpheres[0][7].Center = new Vector3( 0.026f, -0.258f,  0.089f) * 9.0f;
            gs_asteroidCollisionSpheres[0][7].Radius =  1.035f;

            gs_asteroidCollisionSpheres[0][8].Center = new Vector3( 0.189f,  0.187f,  0.202f) * 9.0f;
            gs_asteroidCollisionSpheres[0][8].Radius =  1.035f;

            gs_asteroidCollisionSpheres[0][9].Center = new Vector3( 0.155f, -0.075f,  0.153f) * 9.0f;
            gs_asteroidCollisionSpheres[0][9].Radius =  1.629f;

            gs_asteroidCollisionSpheres[0][10].Center = new Vector3( 0.057f, -0.055f, 0.256f) * 9.0f;
            gs_asteroidCollisionSpheres[0][10].Radius =  1.449f;

            gs_asteroidCollisionSpheres[0][11].Center = new Vector3(-0.101f, -0.213f, -0.043f) * 9.0f;
            gs_asteroidCollisionSpheres[0][11].Radius =  0.90000004f;

            // Asteroid two

            gs_asteroidCollisionSpheres[1] = new BoundingSphere[4];

            gs_asteroidCollisionSpheres[1][0].Center = new Vector3(0.227f, -0.003f, 0.001f) * 9.0f;
            gs_asteroidCollisionSpheres[1][0].Radius = 1.8315f;

            gs_asteroidCollisionSpheres[1][1].Center = new Vector3(0.102f, 0.005f, -0.025f) * 9.0f;
            gs_asteroidCollisionSpheres[1][1].Radius = 1.9575f;

            gs_asteroidCollisionSpheres[1][2].Center = new Vector3(-0.05f, 0.01f, 0.005f) * 9.0f;
            gs_asteroidCollisionSpheres[1][2].Radius = 1.9575f;

            gs_asteroidCollisionSpheres[1][3].Center = new Vector3(-0.19f, 0.011f, 0.018f) * 9.0f;
            gs_asteroidCollisionSpheres[1][3].Radius = 1.9575f;

            // Asteroid three

            gs_asteroidCollisionSpheres[2] = new BoundingSphere[9];

            gs_asteroidCollisionSpheres[2][0].Center = new Vector3(-0.156f, -0.006f, 0.105f) * 9.0f;
            gs_asteroidCollisionSpheres[2][0].Radius = 1.2825f;

            gs_asteroidCollisionSpheres[2][1].Center = new Vector3(0.035f, 0.1f, 0.049f) * 9.0f;
            gs_asteroidCollisionSpheres[2][1].Radius = 1.3275f;

            gs_asteroidCollisionSpheres[2][2].Center = new Vector3(0.176f, 0.089f, -0.004f) * 9.0f;
            gs_asteroidCollisionSpheres[2][2].Radius = 1.3410001f;

            gs_asteroidCollisionSpheres[2][3].Center = new Vector3(-0.26f, -0.106f, 0.081f) * 9.0f;
            gs_asteroidCollisionSpheres[2][3].Radius = 1.2825f;

            gs_asteroidCollisionSpheres[2][4].Center = new Vector3(-0.139f, -0.034f, -0.023f) * 9.0f;
            gs_asteroidCollisionSpheres[2][4].Radius = 1.2825f;

            gs_asteroidCollisionSpheres[2][5].Center = new Vector3(0.054f, -0.134f, -0.163f) * 9.0f;
            gs_asteroidCollisionSpheres[2][5].Radius = 1.0439999f;

            gs_asteroidCollisionSpheres[2][6].Center = new Vector3(0.232f, -0.002f, -0.083f) * 9.0f;
            gs_asteroidCollisionSpheres[2][6].Radius = 1.3410001f;

            gs_asteroidCollisionSpheres[2][7].Center = new Vector3(0.183f, -0.052f, 0.007f) * 9.0f;
            gs_asteroidCollisionSpheres[2][7].Radius = 1.1025f;

            gs_asteroidCollisionSpheres[2][8].Center = new Vector3(0.243f, 0.011f, -0.1f) * 9.0f;
            gs_asteroidCollisionSpheres[2][8].Radius = 1.2060001f;

            // Asteroid four

            gs_asteroidCollisionSpheres[3] = new BoundingSphere[4];

            gs_asteroidCollisionSpheres[3][0].Center = new Vector3(0.208f, 0.049f, 0.007f) * 9.0f;
            gs_asteroidCollisionSpheres[3][0].Radius = 1.674f;

            gs_asteroidCollisionSpheres[3][1].Center = new Vector3(0.013f, -0.006f, 0.002f) * 9.0f;
            gs_asteroidCollisionSpheres[3][1].Radius = 2.0249999f;

            gs_asteroidCollisionSpheres[3][2].Center = new Vector3(-0.199f, 0.052f, -0.04f) * 9.0f;
            gs_asteroidCollisionSpheres[3][2].Radius = 1.7775f;

            gs_asteroidCollisionSpheres[3][3].Center = new Vector3(-0.101f, 0.013f, 0.146f) * 9.0f;
            gs_asteroidCollisionSpheres[3][3].Radius = 0.9855f;

            // Asteroid five

            gs_asteroidCollisionSpheres[4] = new BoundingSphere[7];

            gs_asteroidCollisionSpheres[4][0].Center = new Vector3(-0.066f,  0.205f, -0.034f) * 9.0f;
            gs_asteroidCollisionSpheres[4][0].Radius =  1.4445001f;

            gs_asteroidCollisionSpheres[4][1].Center = new Vector3(-0.016f, -0.118f,  0.024f) * 9.0f;
            gs_asteroidCollisionSpheres[4][1].Radius =  1.791f;

            gs_asteroidCollisionSpheres[4][2].Center = new Vector3( 0.084f,  0.026f, -0.02f ) * 9.0f;
            gs_asteroidCollisionSpheres[4][2].Radius =  1.4760001f;

            gs_asteroidCollisionSpheres[4][3].Center = new Vector3( 0.011f,  0.013f,  0.085f) * 9.0f;
            gs_asteroidCollisionSpheres[4][3].Radius =  1.422f;

            gs_asteroidCollisionSpheres[4][4].Center = new Vector3(-0.051f, -0.205f,  0.008f) * 9.0f;
            gs_asteroidCollisionSpheres[4][4].Radius =  1.3095f;

            gs_asteroidCollisionSpheres[4][5].Center = new Vector3(-0.018f,  0.167f,  0.022f) * 9.0f;
            gs_asteroidCollisionSpheres[4][5].Radius =  1.4130001f;

            gs_asteroidCollisionSpheres[4][6].Center = new Vector3(-0.059f,  0.012f, -0.117f) * 9.0f;
            gs_asteroidCollisionSpheres[4][6].Radius =  1.0035f;

            // Asteroid six

            gs_asteroidCollisionSpheres[5] = new BoundingSphere[9];

            gs_asteroidCollisionSpheres[5][0].Center = new Vector3(-0.256f, -0.107f,  0.104f) * 9.0f;
            gs_asteroidCollisionSpheres[5][0].Radius =  0.84599996f;

            gs_asteroidCollisionSpheres[5][1].Center = new Vector3(-0.133f,  0.013f,  0.119f) * 9.0f;
            gs_asteroidCollisionSpheres[5][1].Radius =  1.17f;

            gs_asteroidCollisionSpheres[5][2].Center = new Vector3( 0.266f, -0.133f, -0.125f) * 9.0f;
            gs_asteroidCollisionSpheres[5][2].Radius =  0.963f;

            gs_asteroidCollisionSpheres[5][3].Center = new Vector3( 0.140f,  0.053f,  0.050f) * 9.0f;
            gs_asteroidCollisionSpheres[5][3].Radius =  1.3410001f;

            gs_asteroidCollisionSpheres[5][4].Center = new Vector3( 0.077f, -0.117f, -0.017f) * 9.0f;
            gs_asteroidCollisionSpheres[5][4].Radius =  1.35f;

            gs_asteroidCollisionSpheres[5][5].Center = new Vector3( 0.115f, -0.062f, -0.167f) * 9.0f;
            gs_asteroidCollisionSpheres[5][5].Radius =  0.9585f;

            gs_asteroidCollisionSpheres[5][6].Center = new Vector3(-0.011f,  0.157f,  0.130f) * 9.0f;
            gs_asteroidCollisionSpheres[5][6].Radius =  1.0124999f;

            gs_asteroidCollisionSpheres[5][7].Center = new Vector3(-0.162f, -0.099f, -0.007f) * 9.0f;
            gs_asteroidCollisionSpheres[5][7].Radius =  0.84599996f;

            gs_asteroidCollisionSpheres[5][8].Center = new Vector3(-0.080f,  0.011f, -0.013f) * 9.0f;
            gs_asteroidCollisionSpheres[5][8].Radius =  1.0215f;

            // Since new model file is rotated at an angle

            Matrix trans = Matrix.CreateScale(0.7f)
                         * Matrix.CreateRotationX(MathHelper.ToRadians(90f));

            // Only type 5's sphere centres get the 0.7 scale and the 90 degree X rotation, so they
            // line up with that model's orientation.
            for (int i = 0; i < gs_asteroidCollisionSpheres[5].Length; i++)
            {
                gs_asteroidCollisionSpheres[5][i].Center = 
                    Vector3.Transform(gs_asteroidCollisionSpheres[5][i].Center, trans);

            }

            // Asteroid seven

            gs_asteroidCollisionSpheres[6] = new BoundingSphere[5];

            gs_asteroidCollisionSpheres[6][0].Center = new Vector3(0.175f,  0.035f, -0.004f) * 9.0f;
            gs_asteroidCollisionSpheres[6][0].Radius =  1.8269999f;

            gs_asteroidCollisionSpheres[6][1].Center = new Vector3(-0.186f, 0.04f,  0.079f) * 9.0f;
            gs_asteroidCollisionSpheres[6][1].Radius =  1.296f;

            gs_asteroidCollisionSpheres[6][2].Center = new Vector3( 0.098f, 0.018f, -0.061f) * 9.0f;
            gs_asteroidCollisionSpheres[6][2].Radius =  1.719f;

            gs_asteroidCollisionSpheres[6][3].Center = new Vector3(-0.238f, -0.124f, -0.053f) * 9.0f;
            gs_asteroidCollisionSpheres[6][3].Radius =  1.3815f;

            gs_asteroidCollisionSpheres[6][4].Center = new Vector3( 0.036f, -0.045f,  0.037f) * 9.0f;
            gs_asteroidCollisionSpheres[6][4].Radius =  1.719f;

            // Asteroid eight

            gs_asteroidCollisionSpheres[7] = new BoundingSphere[1];

            // The comet uses a single sphere at its model origin.
            gs_asteroidCollisionSpheres[7][0].Center = Vector3.Zero;
            gs_asteroidCollisionSpheres[7][0].Radius = 3.0f;

            // Start per-model content load, do last model (Comet) different with glow effect.

            for (int i = 0; i < 8; i++)
            {
                gs_astEffects[i]= asteroidEffect.Clone();

                // Ingest textures and models.

                string diffuseTextureName;
                string normalTextureName;
                string modelName;

                // Type 0 loads asset set 1, type 7 loads the comet, and types 1 to 6 load set i+4.
                // For example, type 2 loads ast6_dif, ast6_nor and asteroid_6, so sets 2 to 4 are
                // never requested.
                if (i == 0)
                {
                    diffuseTextureName = "Textures/Asteroids/ast1_dif";
                    normalTextureName  = "Textures/Asteroids/ast1_nor";
                    modelName          = "Models/Asteroids/asteroid_1";
                }
                else
                    if (i == 7) // Last index.
                    {
                        diffuseTextureName = "Textures/Comet/com1_dif_glow";
                        normalTextureName  = "Textures/Comet/com1_nor";
                        modelName          = "Models/Comet/comet 01";
                    }
                    else
                    {
                        diffuseTextureName = "Textures/Asteroids/ast" + (i + 4) + "_dif";
                        normalTextureName  = "Textures/Asteroids/ast" + (i + 4) + "_nor";
                        modelName          = "Models/Asteroids/asteroid_" + (i + 4);
                    }

                // Load textures and associate with this model.

                gs_astColorTextures[i]    = content.Load<Texture2D>(diffuseTextureName);
                gs_astNormalTextures[i]   = content.Load<Texture2D>(normalTextureName);

                // Textures are bound once per clone here, so the draw loop only has to set view,
                // projection and lights.
                gs_astEffects[i].Parameters["ModelTexture"].SetValue(gs_astColorTextures[i]);
                gs_astEffects[i].Parameters["NormalMap"   ].SetValue(gs_astNormalTextures[i]);

                // The comet clone switches to the glow technique and takes the shared comet glow
                // colour; every other type uses plain instancing.
                if (i == 7) // Last index, the glowing comet.
                {
                   gs_astEffects[i].CurrentTechnique = gs_astEffects[i].Techniques["HardwareInstancingGlow"];
                   gs_astEffects[i].Parameters["xGlowColor"].SetValue(GlobalHelpers.gs_globalHelpers.m_cometGlow);
                }
                else
                {
                   gs_astEffects[i].CurrentTechnique = gs_astEffects[i].Techniques["HardwareInstancing"];
                }
                gs_astModels[i] = content.Load<Model>(modelName);

                // Sized for the whole pool; BuildWorldMatrixListSize replaces this every frame
                // with an array holding exactly the active count.
                instanceGroup[i] = new Matrix[GameConstants.NumAsteroids];

                gs_astEffects[i].Parameters["AmbientLight" ].SetValue(0.1f);

                // The three light directions and colours are copied in once at load, so a later
                // change to these shared values reaches the effect only if it is set again.
                gs_astEffects[i].Parameters["DiffuseLightDirection"].SetValue(GlobalHelpers.gs_globalHelpers.m_worldLightSun);
                gs_astEffects[i].Parameters["DiffuseColor"         ].SetValue(GlobalHelpers.gs_globalHelpers.m_worldLightSunColor);
                                                                      
                gs_astEffects[i].Parameters["DiffuseLightDirection2"].SetValue(GlobalHelpers.gs_globalHelpers.m_worldLightCluster);
                gs_astEffects[i].Parameters["DiffuseColor2"        ].SetValue(GlobalHelpers.gs_globalHelpers.m_worldLightClusterColor);
                                                                      
                gs_astEffects[i].Parameters["DiffuseLightDirection3"].SetValue(GlobalHelpers.gs_globalHelpers.m_worldRedLightCluster);
                gs_astEffects[i].Parameters["DiffuseColor3"]         .SetValue(GlobalHelpers.gs_globalHelpers.m_worldRedLightClusterColor);

                gs_astEffects[i].Parameters["LightCount"    ].SetValue(1);
                gs_astSpecularColors[i] = new Vector4(0.10f, 0.1f, 0.1f, 1f);

                // Store bone transforms from FBX loaded models at location zero
                // for use later if useful...

                gs_astModelTransforms[i] = new Matrix[gs_astModels[i].Bones.Count];
                // Absolute bone matrices are taken with the model at rest, so each mesh's offset
                // inside the model is captured once.
                gs_astModels [i].CopyAbsoluteBoneTransformsTo(gs_astModelTransforms[i]);

                foreach (ModelMesh mesh in gs_astModels[i].Meshes)
                {
                    foreach (ModelMeshPart meshPart in mesh.MeshParts)
                    {
                        // DrawAsteroids reads meshPart.Effect, so this assignment is what routes
                        // each mesh part to its type's clone.
                        meshPart.Effect = gs_astEffects[i];
                    }
                }
            } // End of models loop

            // Every slot gets an object, inactive by default, so later loops can walk
            // gs_asteroidList without null checks.
            for (int i = 0; i < GameConstants.NumAsteroids; i++)
            {
                gs_asteroidList [i] = new Asteroid();
            }
        }

        /// <summary>
        /// Refills every inactive slot, the first NumComets as comets and the rest as asteroids,
        /// and appends each refilled index to gs_updateAsteroids after any already queued. Clearing
        /// gs_firstRoidSpawn at the end means only the first call uses the scattered spawn radii.
        /// </summary>
        public static void ResetAstroids ()
        {
            for (int i = 0; i < GameConstants.NumComets; i++)
            {
                if (!gs_asteroidList[i].isActive)
                {
                    gs_asteroidList[i].Initialize (Game1.globalHelpers.random, true); // >>Comet<<
                    gs_updateAsteroids[gs_updateAsteroidsCount] = i;
                    gs_updateAsteroidsCount++;
                }
            }
            for (int i = GameConstants.NumComets; i < GameConstants.NumAsteroids; i++)
            {
                if (!gs_asteroidList[i].isActive)
                {
                    gs_asteroidList[i].Initialize (Game1.globalHelpers.random, false);
                    gs_updateAsteroids[gs_updateAsteroidsCount] = i;
                    gs_updateAsteroidsCount++;
                }
            }
            gs_firstRoidSpawn = false;
        }

        /// <summary>
        /// Advances each active slot by dt: it moves the slot, turns it back if it strays past the
        /// boundary, and spins it. The tests use squared lengths, so 4000000 is radius 2000 and
        /// 3960000 is about 1990. A rock is pulled inward from beyond 2000 and gets its new heading
        /// only once it is back inside about 1990.
        /// </summary>
        public static void Update
        (float dt)
        {
            foreach (Asteroid roid in gs_asteroidList)
            {
                if (roid.isActive)
                {
                    // Position lives in the bounding sphere's centre and is moved before the
                    // boundary tests.
                    roid.boundSph.Center += roid.velocity * dt;

                    // Deceleration, and motion changes at origin.

                    if (roid.boundSph.Center.LengthSquared() > 4000000f && !roid.decelerating)
                    {
                        roid.decelerating = true;
                        // Saves the velocity before the pull so the new heading can reuse its
                        // speed; otherwise the rock would leave at its slowed speed.
                        roid.velocityOrig = roid.velocity;
                    }

                    if (roid.decelerating)
                    {
                        if (roid.boundSph.Center.LengthSquared() > 3960000f)
                        {
                            // A constant 5 units/s² toward the origin; for example, a rock moving
                            // straight outward at 20 stops and reverses after about 4 seconds.
                            Vector3 accelVector = -5f * Vector3.Normalize(roid.boundSph.Center);
                            roid.velocity += accelVector * dt;
                        }
                        else
                        {
                            // Orbit around, maybe.
                           Vector3 origRoidUnitVelocity = Vector3.Normalize (-roid.boundSph.Center);
                         
                           // Something between 1/32nd and 9/32nds of the way around.
                           Quaternion rotate = Quaternion.CreateFromYawPitchRoll
                             (
                               (float) (Math.PI / 16d + ParticleSystem.gs_random.NextDouble() * Math.PI / 2d),
                               (float) (Math.PI / 16d + ParticleSystem.gs_random.NextDouble() * Math.PI / 2d),
                               (float) (Math.PI / 16d + ParticleSystem.gs_random.NextDouble() * Math.PI / 2d)
                             );

                            // The new heading is the inward direction turned by a random yaw,
                            // pitch and roll, scaled back to the saved speed. For example, a saved
                            // velocity of (30, 40, 0) gives speed 50 whatever the new direction.
                            roid.velocity = Vector3.Transform(origRoidUnitVelocity, rotate) * roid.velocityOrig.Length();

                            roid.decelerating = false;
                            roid.serverDirty = true;
                        }
                    }

                    // Slerps by dt toward one dRot step ahead, so the spin scales with frame time;
                    // renormalising keeps rounding from drifting the quaternion's length.
                    roid.rotation    = Quaternion.Slerp(roid.rotation, roid.rotation * roid.dRot, dt);
                    roid.rotation.Normalize();

                    if (Game1.globalHelpers.networkSession.IsHost)
                    {
                        // Only the host tracks sectors; on clients lastSectorMapIndex keeps
                        // whatever value it had.
                        roid.lastSectorMapIndex = SectorMap.GetMySectorIndex(roid.boundSph.Center);
                    }
                }
            }
        }

        // Colliision detection and accompanying bouncing.

        public void Intersect(Asteroid other)
        {
            // Bounces two overlapping rocks as an elastic collision with size as mass, then pushes
            // them apart along the line between their centres. A null or inactive partner is
            // ignored, and only the bounding spheres are tested here, not
            // gs_asteroidCollisionSpheres.
            if ((other == null) || !other.isActive )
            {
                return;
            }

            if (boundSph.Intersects (other.boundSph)) // Coarse check
            {
                bool asteroidCollision = true;

                if (asteroidCollision) // Fine check
                {
                    // Example with size 10 and other.size 30: recipMassSum is 1/40, so this
                    // velocity becomes -0.5 * velocity + 1.5 * other.velocity, and the other's
                    // becomes 0.5 * other.velocity + 0.5 * velocity.
                    float recipMassSum = 1.0f / (size + other.size);

                    // Total momentum conservation.

                    Vector3 velocityRes = (size - other.size) * recipMassSum * velocity
                                        + ((other.size + other.size) * recipMassSum) * other.velocity;

                    // The result for this rock waits in velocityRes, so the original velocity is
                    // still used here before it is overwritten.
                    other.velocity =  (other.size - size) * recipMassSum * other.velocity
                                    +          (size + size) * recipMassSum * velocity;

                    velocity = velocityRes;

                    Vector3 collisionAxis = other.boundSph.Center - boundSph.Center;

                    // Overlap depth plus 1 unit of clearance; for example, radii 20 and 30 with
                    // centres 40 apart give 11.
                    float axisDelta = boundSph.Radius + other.boundSph.Radius - collisionAxis.Length() + 1.0f;

                    collisionAxis.Normalize();

                    // The push is split by squared size, so the smaller rock moves more. For sizes
                    // 10 and 30 the weights are 900/1000 and 100/1000, so with axisDelta 11 this
                    // rock moves 9.9 and the other 1.1, away from each other.
                    boundSph.Center -= collisionAxis * (axisDelta * other.size * other.size) / (size * size + other.size * other.size);
                    other.boundSph.Center += collisionAxis * (axisDelta * size * size) / (size * size + other.size * other.size);

                    // Inform server thread this asteroid has been changed since last check.

                    serverDirty = true;
                    other.serverDirty = true;
                }
            }
        }

        /// <summary>
        /// Recomputes only the draw scale from size, the same value Initialize sets at its end; use
        /// it when size is assigned without calling Initialize.
        /// </summary>
        public void ClientInitializeRoid ()
        {
            modelScaleTransform = Matrix.CreateScale(2.0f * size);
        }
     
        /// <summary>
        /// Spawns this slot as a comet or an asteroid: it picks the type, size, position, velocity
        /// and spin, then marks the slot active. It reads gs_astModels for the radius, so
        /// LoadContent must have run.
        /// </summary>
        public void Initialize(Random random, bool isComet)
        {
            lastSectorMapIndex = -1;

            if (isComet)
            {
                m_typeIndex = 7;
            }
            else
            {
                // Next(60) is 0 with a chance of 1 in 60; otherwise Next(1, 6) yields 1 to 5,
                // because the upper bound is exclusive.
                int modelIndex = random.Next(60);

                if (modelIndex == 0) // The rare large asteroid.
                {
                    m_typeIndex = 0;
                }
                else
                {
                    m_typeIndex = random.Next(1, 6);
                }
            }

            double  distance = 0;

            rotation = Quaternion.CreateFromYawPitchRoll((float)  (random.NextDouble() * 2 * Math.PI),
                                                         (float)  (random.NextDouble() * 2 * Math.PI),
                                                         (float)  (random.NextDouble() * 2 * Math.PI));

            // Asteroid size depends on the model type.

            size = 0;

            // With exclusive upper bounds, type 0 gets 30 to 49, comets 40 to 59 and the others 1
            // to 19, so size is never 0 and the later divisions by size are defined.
            if (m_typeIndex == 0)
            {
                size += random.Next(30, 50);
            }
            else
                if (m_typeIndex == 7)
                {
                    size += random.Next(40, 60);
                }
                else
                {
                    size += random.Next(1, 20);
                }

            if (isComet)
            {
                // Comets start on one of the six axis points at PlayfieldSizeRoid and move at unit
                // speed, mixing a step toward the origin with a sideways axis. For example, case 0
                // starts on -X and heads along (1, 1, 0) / √2.
                switch (random.Next(6))
                {
                    case 0:
                        boundSph.Center = Vector3.Left * GameConstants.PlayfieldSizeRoid;
                        velocity = Vector3.Normalize(Vector3.Up  - Vector3.Left);
                    break;
                    case 1:
                        boundSph.Center = Vector3.Right * GameConstants.PlayfieldSizeRoid;
                        velocity = Vector3.Normalize(Vector3.Down - Vector3.Right);
                    break;
                    case 2:
                        boundSph.Center = Vector3.Up * GameConstants.PlayfieldSizeRoid;
                        velocity = Vector3.Normalize(Vector3.Forward  - Vector3.Up);
                    break;
                    case 3:
                        boundSph.Center = Vector3.Down * GameConstants.PlayfieldSizeRoid;
                        velocity = Vector3.Normalize(Vector3.Backward - Vector3.Down);
                    break;
                    case 4:
                        boundSph.Center = Vector3.Backward * GameConstants.PlayfieldSizeRoid;
                        velocity = Vector3.Normalize(Vector3.Up - Vector3.Backward);
                    break;
                    case 5:
                        boundSph.Center = Vector3.Forward * GameConstants.PlayfieldSizeRoid;
                        velocity = Vector3.Normalize(Vector3.Down  - Vector3.Forward);
                    break;
                }
            }
            else // Normal, distributed asteroid placement.
            {
                // Place wihin 8 zones (two spheres) within the world space.

                if (gs_firstRoidSpawn)
                {
                    // Gives a radius from 500 to 1798, for the first wave only.
                    distance = random.Next(500, 1799);
                }
                else
                {
                    distance = GameConstants.PlayfieldSizeRoid;
                }
                // Works with the squared radius so it can be split into three squared coordinates
                // that sum back to it, placing the point on that sphere.
                distance = distance * distance;

                double xPosSq = 0, yPosSq = 0, zPosSq = 0;

                // The first axis takes a random share, the second takes a share of what is left,
                // and the third takes the remainder; the case picks which axis goes first. Example
                // with radius 1000: x² = 360000, y² = 640000 * 0.5 = 320000 and z² = 320000,
                // giving (600, 565.7, 565.7).
                switch (random.Next(3))
                {
                    case 0:
                        xPosSq = distance * random.NextDouble();
                        yPosSq = (distance - xPosSq) * random.NextDouble();
                        zPosSq = distance - xPosSq - yPosSq;
                    break;

                    case 1:
                        yPosSq = distance * random.NextDouble();
                        zPosSq = (distance - yPosSq) * random.NextDouble();
                        xPosSq = distance - zPosSq - yPosSq;
                    break;

                    case 2:
                        zPosSq = distance * random.NextDouble();
                        xPosSq = (distance - zPosSq) * random.NextDouble();
                        yPosSq = distance - zPosSq - xPosSq;
                    break;
                }

                // Max(0, ...) stops a tiny negative remainder from rounding from reaching Sqrt,
                // which would return NaN.
                xPosSq = Math.Sqrt(Math.Max(0, xPosSq));
                yPosSq = Math.Sqrt(Math.Max(0, yPosSq));
                zPosSq = Math.Sqrt(Math.Max(0, zPosSq));

                // Random signs spread the point over all eight octants of the sphere.
                if (random.Next(2) == 0) { xPosSq = -xPosSq; }
                if (random.Next(2) == 0) { yPosSq = -yPosSq; }
                if (random.Next(2) == 0) { zPosSq = -zPosSq; }

                boundSph.Center = new Vector3((float)xPosSq, (float)yPosSq, (float)zPosSq);

                // Standard velocity is 38, scaled by 0.25 up to 1.5.

                double velocityMag = 38; 

                // Gives 9.5 to 57 before the energy step.
                velocityMag = velocityMag * (0.25 + random.NextDouble() * 1.25);

                // Kinetic energy is scaled by 1x to 6x, velocity depends on size.

                double e_kin   = velocityMag  * velocityMag * (1 + 5 * random.NextDouble());
                // Dividing the energy by size makes small rocks fast. For example, velocityMag 38
                // with factor 1 gives e_kin 1444, so size 4 moves at sqrt(722) ≈ 26.9 and size 16
                // at sqrt(180.5) ≈ 13.4.
                float  vel     = (float) Math.Sqrt(2 * e_kin / size);

                Vector3 origRoidUnitVelocity = Vector3.Normalize (-boundSph.Center);

                // Something between 1/8th and 3/8ths of the way around.
                Quaternion rotate = Quaternion.CreateFromYawPitchRoll
                  (
                    (float) (Math.PI / 4d + random.NextDouble() * Math.PI / 2d),
                    (float) (Math.PI / 4d + random.NextDouble() * Math.PI / 2d),
                    (float) (Math.PI / 4d + random.NextDouble() * Math.PI / 2d)
                  );

                // The inward direction is turned by yaw, pitch and roll of π/4 to 3π/4 each before
                // taking the speed, so rocks do not start aimed straight at the origin.
                velocity = Vector3.Transform (origRoidUnitVelocity, rotate) * vel;
            }

            if (Game1.globalHelpers.networkSession.IsHost)
            {
                lastSectorMapIndex = SectorMap.GetMySectorIndex(boundSph.Center);
            }

            float rx = 0, ry = 0, rz = 0;

            // Each spin component is 0.5 to 1.5, with a random sign, before scaling.
            rx = Math.Max (0f, (float) random.NextDouble() + 0.5f);
            ry = Math.Max (0f, (float) random.NextDouble() + 0.5f);
            rz = Math.Max (0f, (float) random.NextDouble() + 0.5f);

            if (random.Next(2) == 0) { rx = -rx; }
            if (random.Next(2) == 0) { ry = -ry; }
            if (random.Next(2) == 0) { rz = -rz; }

            // Larger rocks spin slower: the factor is 0.25 for size 5 or less, 0.0625 for size 10
            // and 0.0025 for size 50.
            float scaleDown = (float) Math.Pow (Math.Min(0.5f, 5f / (size * 2)), 2);

            dRot = Quaternion.CreateFromYawPitchRoll(rx * scaleDown, ry * scaleDown, rz * scaleDown);
            isActive           = true;
            // The collision radius follows the same 2 * size scale as the draw matrix, based only
            // on the first mesh's bounding sphere.
            boundSph.Radius    = gs_astModels[m_typeIndex].Meshes[0].BoundingSphere.Radius * size * 2;
            // Hitpoints start equal to size.
            hitpoints          = size;

            modelScaleTransform = Matrix.CreateScale(2.0f * size);
        }

        /// <summary>
        /// Rebuilds the per-type world-matrix arrays every frame from the active slots only, so
        /// destroyed or not yet spawned rocks are not drawn.
        /// </summary>
        public static void BuildWorldMatrixListSize()
        {
            // The first pass counts active slots per type, so each instanceGroup array gets
            // exactly that many matrices; a type with none gets an empty array, which
            // DrawAsteroids skips.
            int [] counts = new int[8];

            foreach (Asteroid roid in gs_asteroidList)
            {
                if (roid.isActive)
                    counts[roid.m_typeIndex]++;
            }

            for (int i = 0; i < 8; i++)
            {
                instanceGroup[i] = new Matrix[counts[i]];
            }

            // The counts are cleared and reused as per-type write positions in the second pass.
            counts = new int[8];

            foreach (Asteroid roid in gs_asteroidList)
            {
                if (!roid.isActive)
                    continue;
                // Row-vector order: scale, then rotate, then translate to the centre.
                instanceGroup[roid.m_typeIndex][counts[roid.m_typeIndex]++] = roid.modelScaleTransform
                                                                            * Matrix.CreateFromQuaternion(roid.rotation)
                                                                            * Matrix.CreateTranslation(roid.boundSph.Center);
            }
        }

        public static BoundingSphere[] srcSpheres = new BoundingSphere [20];
        public static BoundingSphere[] trgSpheres = new BoundingSphere [20];

        /// <summary>
        /// Sized from m_engineLights when the class's statics initialise, so that array must exist
        /// before Asteroid is first used and must keep its length afterwards.
        /// </summary>
        private static Vector3 [] directions = new Vector3 [Game1.globalHelpers.m_engineLights.Length];
        private static Vector4 [] colors     = new Vector4[Game1.globalHelpers.m_engineLights.Length];

        /// <summary>
        /// Draws every active asteroid with one instanced draw per mesh part per type. Matrices are
        /// rebuilt first, then view, projection and engine lights go into all eight effects. Then
        /// each non-empty type streams its matrices through the shared instance buffer.
        /// </summary>
        public static void DrawAsteroids(Player player, GameTime gameTime)
        {
            // Rebuilt on every call, so anything activated, moved or deactivated since the last
            // frame is reflected.
            BuildWorldMatrixListSize();

            for (int i = 0; i < Game1.globalHelpers.m_engineLights.Length; i++)
            {
                directions[i] = Game1.globalHelpers.m_engineLights[i].Direction;
                colors[i] = Game1.globalHelpers.m_engineLights[i].Color;
            }

            // Rocks draw with opaque blending regardless of the state left by earlier draws.
            Game1.globalHelpers.graphics.GraphicsDevice.BlendState = BlendState.Opaque;

            for (int i = 0; i < 8; i++)
            {
                Effect effect = gs_astEffects[i];

                effect.Parameters["View"      ].SetValue(player.playerCamera.viewMatrix);
                effect.Parameters["Projection"].SetValue(player.playerCamera.projectionMatrix);
                effect.Parameters["LightDirections"].SetValue(directions);
                effect.Parameters["LightColors"    ].SetValue(colors);
            }

            // Hardware instancing: one instanced draw per model type, with the
            // per-asteroid world matrices held in a dynamic vertex buffer.

            for (int i = 0; i < 8; i++)
            {
                Matrix[] instanceXforms = instanceGroup[i];

                if (instanceXforms.Length > 0)
                {
                    // Recreated with room for the whole pool, so after the first growth no type
                    // can exceed it.
                    if (instanceVertexBuffer == null ||
                        instanceXforms.Length > instanceVertexBuffer.VertexCount)
                    {
                        if (instanceVertexBuffer != null)
                        {
                            // Releases the old buffer's GPU memory before the reference is
                            // replaced.
                            instanceVertexBuffer.Dispose();
                        }
                        instanceVertexBuffer = new DynamicVertexBuffer(Game1.globalHelpers.graphics.GraphicsDevice,
                                                                       instanceVertexDeclaration,
                                                                       gs_asteroidList.Length,
                                                                       BufferUsage.WriteOnly);
                    }

                    // Transfer the latest instance transform matrices into the instanceVertexBuffer.

                    instanceVertexBuffer.SetData(instanceXforms, 0, instanceXforms.Length, SetDataOptions.Discard);

                    // Draw the model, using the instancing effect.

                    foreach (ModelMesh mesh in gs_astModels[i].Meshes)
                    {
                        // Target the vertexbuffer and set up indices.

                        foreach (ModelMeshPart meshPart in mesh.MeshParts)
                        {

                            // Stream 0 is the mesh's vertices at instance frequency 0, read per
                            // vertex; stream 1 is the instance buffer at frequency 1, giving one
                            // matrix per instance.
                            Game1.globalHelpers.graphics.GraphicsDevice.SetVertexBuffer(null);
                            Game1.globalHelpers.graphics.GraphicsDevice.SetVertexBuffers
                                        (new VertexBufferBinding[] {
                                         new VertexBufferBinding (meshPart.VertexBuffer, meshPart.VertexOffset, 0),
                                         new VertexBufferBinding (instanceVertexBuffer, 0, 1)});

                            Game1.globalHelpers.graphics.GraphicsDevice.Indices = meshPart.IndexBuffer;

                            // Per mesh effect parameterization.

                            Effect effect = meshPart.Effect;
                            // Places the mesh within its model; the per-asteroid transform comes
                            // from stream 1.
                            effect.Parameters["World"].SetValue(Asteroid.gs_astModelTransforms[i][mesh.ParentBone.Index]);

                            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                            {
                                pass.Apply();

                                // Draws the part instanceXforms.Length times, with each instance
                                // reading the next matrix from stream 1.
                                Game1.globalHelpers.graphics.GraphicsDevice.DrawInstancedPrimitives(
                                    PrimitiveType.TriangleList, 0, 0,
                                    meshPart.NumVertices, meshPart.StartIndex,
                                    meshPart.PrimitiveCount, instanceXforms.Length);
                            }
                        }
                    } // End of mesh rendering
                    // Unbinds the instance stream so later non-instanced draws do not pick it up.
                    Game1.globalHelpers.graphics.GraphicsDevice.SetVertexBuffer(null);
                } // End of per model type render
            } // End of draw code.
        }
    } // End of Asteroid class.
} // End of namespace.
