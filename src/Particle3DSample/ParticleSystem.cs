using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace Particle3DSample
{
    /// <summary>
    /// A fixed ring of particle quads (four ParticleVertex corners each) drawn with the particle
    /// effect. Each particle is stamped with the system's clock when added and retires once it is
    /// m_lifetime old; the shader moves, sizes and fades it from its age.
    /// </summary>
    public class ParticleSystem : DrawableGameComponent
    {
        public static Random gs_random = new Random();

        public float m_lifetime;

        readonly ContentManager m_content;
        readonly int m_capacity;
        readonly ParticleVertex[] m_vertices;
        Effect m_effect;
        DynamicVertexBuffer m_vertexBuffer;
        IndexBuffer m_indexBuffer;
        Matrix m_view = Matrix.Identity;
        Matrix m_projection = Matrix.Identity;
        float m_currentTime;

        // Ring positions, in particles: active ones run from m_firstActive up to m_firstFree, and
        // those from m_firstNew on are not yet in the vertex buffer.
        int m_firstActive;
        int m_firstNew;
        int m_firstFree;

        public ParticleSystem(Game game, ContentManager content, float lifetime, int capacity)
            : base(game)
        {
            m_content = content;
            m_lifetime = lifetime;
            m_capacity = capacity;
            m_vertices = new ParticleVertex[capacity * 4];
        }

        protected override void LoadContent()
        {
            m_effect = m_content.Load<Effect>("ParticleEffect");
            m_effect.CurrentTechnique = m_effect.Techniques["Particles"];
            m_effect.Parameters["Duration"].SetValue(m_lifetime);

            m_vertexBuffer = new DynamicVertexBuffer(GraphicsDevice, ParticleVertex.VertexDeclaration,
                m_vertices.Length, BufferUsage.WriteOnly);

            ushort[] indices = new ushort[m_capacity * 6];
            for (int i = 0; i < m_capacity; i++)
            {
                indices[i * 6 + 0] = (ushort)(i * 4 + 0);
                indices[i * 6 + 1] = (ushort)(i * 4 + 1);
                indices[i * 6 + 2] = (ushort)(i * 4 + 2);
                indices[i * 6 + 3] = (ushort)(i * 4 + 0);
                indices[i * 6 + 4] = (ushort)(i * 4 + 2);
                indices[i * 6 + 5] = (ushort)(i * 4 + 3);
            }
            m_indexBuffer = new IndexBuffer(GraphicsDevice, IndexElementSize.SixteenBits, indices.Length, BufferUsage.WriteOnly);
            m_indexBuffer.SetData(indices);
        }

        public void SetCamera(Matrix view, Matrix projection)
        {
            m_view = view;
            m_projection = projection;
        }

        public int GetDrawingParticleCount()
        {
            return (m_firstFree - m_firstActive + m_capacity) % m_capacity;
        }

        /// <summary>
        /// Adds one camera-facing particle. Its life is lifeScale of the system's lifetime, its size
        /// goes from startSize to endSize and its colour from startColor to endColor over that life.
        /// When the ring is full the particle is dropped.
        /// </summary>
        public void AddParticle(Vector3 position, Vector3 velocity, Vector3 acceleration, Color startColor, Color endColor,
            float lifeScale, float startSize, float endSize, float rotation, int spriteNumber)
        {
            int next = (m_firstFree + 1) % m_capacity;
            if (next == m_firstActive)
                return;

            // Corner W = 1 marks a camera-facing particle; Random carries its sizes, rotation and
            // life scale.
            Color random = new Color(startSize, endSize, rotation, lifeScale);
            for (int i = 0; i < 4; i++)
            {
                ParticleVertex v;
                v.Corner = new Byte4((i == 1 || i == 2) ? 2 : 0, (i >= 2) ? 2 : 0, spriteNumber, 1);
                v.Position = position;
                v.Velocity = velocity;
                v.Acceleration = acceleration;
                v.Random = random;
                v.StartColor = startColor;
                v.EndColor = endColor;
                v.Time = m_currentTime;
                m_vertices[m_firstFree * 4 + i] = v;
            }
            m_firstFree = next;
        }

        /// <summary>
        /// Copies count quads of ready-made vertices and returns the ring range (first and last
        /// particle) they went to, or -1 for both when none fitted.
        /// </summary>
        public void AddParticles(ParticleVertex[] block, int count, out int startIndex, out int endIndex)
        {
            startIndex = -1;
            endIndex = -1;
            for (int p = 0; p < count; p++)
            {
                int next = (m_firstFree + 1) % m_capacity;
                if (next == m_firstActive)
                    break;
                for (int i = 0; i < 4; i++)
                {
                    m_vertices[m_firstFree * 4 + i] = block[p * 4 + i];
                    m_vertices[m_firstFree * 4 + i].Time = m_currentTime;
                }
                if (startIndex < 0)
                    startIndex = m_firstFree;
                endIndex = m_firstFree;
                m_firstFree = next;
            }
        }

        /// <summary>
        /// Retires the particles from startIndex to endIndex early: they stop drawing at once and
        /// leave the ring when they reach its front.
        /// </summary>
        public void FlushParticles(int startIndex, int endIndex)
        {
            for (int p = startIndex; ; p = (p + 1) % m_capacity)
            {
                for (int i = 0; i < 4; i++)
                    m_vertices[p * 4 + i].Time = float.MinValue;
                if (p == endIndex)
                    break;
            }
            Upload(startIndex, (endIndex + 1) % m_capacity);
        }

        public override void Update(GameTime gameTime)
        {
            m_currentTime += (float)gameTime.ElapsedGameTime.TotalSeconds;

            while (m_firstActive != m_firstFree &&
                m_currentTime - m_vertices[m_firstActive * 4].Time >= m_lifetime)
            {
                if (m_firstActive == m_firstNew)
                    m_firstNew = (m_firstNew + 1) % m_capacity;
                m_firstActive = (m_firstActive + 1) % m_capacity;
            }
        }

        public override void Draw(GameTime gameTime)
        {
            if (m_firstNew != m_firstFree)
            {
                Upload(m_firstNew, m_firstFree);
                m_firstNew = m_firstFree;
            }
            if (m_firstActive == m_firstFree)
                return;

            GraphicsDevice device = GraphicsDevice;
            device.BlendState = BlendState.Additive;
            device.DepthStencilState = DepthStencilState.DepthRead;
            device.RasterizerState = RasterizerState.CullNone;
            device.SetVertexBuffer(m_vertexBuffer);
            device.Indices = m_indexBuffer;

            m_effect.Parameters["View"].SetValue(m_view);
            m_effect.Parameters["Projection"].SetValue(m_projection);
            m_effect.Parameters["CurrentTime"].SetValue(m_currentTime);

            foreach (EffectPass pass in m_effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                if (m_firstActive < m_firstFree)
                {
                    device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, m_firstActive * 6, (m_firstFree - m_firstActive) * 2);
                }
                else
                {
                    device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, m_firstActive * 6, (m_capacity - m_firstActive) * 2);
                    if (m_firstFree > 0)
                        device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, m_firstFree * 2);
                }
            }

            device.BlendState = BlendState.Opaque;
            device.DepthStencilState = DepthStencilState.Default;
            device.RasterizerState = RasterizerState.CullCounterClockwise;
        }

        /// <summary>Copies the particles from start up to (not including) end into the vertex buffer.</summary>
        void Upload(int start, int end)
        {
            if (end <= start)
            {
                m_vertexBuffer.SetData(start * 4 * ParticleVertex.SizeInBytes, m_vertices, start * 4,
                    (m_capacity - start) * 4, ParticleVertex.SizeInBytes, SetDataOptions.NoOverwrite);
                start = 0;
            }
            if (end > start)
            {
                m_vertexBuffer.SetData(start * 4 * ParticleVertex.SizeInBytes, m_vertices, start * 4,
                    (end - start) * 4, ParticleVertex.SizeInBytes, SetDataOptions.NoOverwrite);
            }
        }
    }
}
