/*
 * Defines a vertex layout that carries position, normal, texture coordinate, tangent and binormal
 * for normal-mapped rendering, with a matching VertexDeclaration.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
 
namespace Asteroids.Render
{
    public struct NormalMapVertex
    {
        /// <summary>
        /// 12 + 12 + 8 + 12 + 12 bytes; this must stay equal to the sum of the field sizes below.
        /// </summary>
        public const int SizeInBytes = 56;
 
        /// <summary>
        /// The field order must match the byte offsets in VertexDeclaration: 0, 12, 24, 32, 44.
        /// </summary>
        public Vector3 Position;
        public Vector3 Normal;
        public Vector2 Texture;
        public Vector3 Tangent;
        public Vector3 Binormal;
 
        /// <summary>
        /// Each element's offset is the running total of the sizes before it. Adding or reordering
        /// a field means updating these offsets and SizeInBytes together.
        /// </summary>
        public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration
        (
            new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),      // SemanticName.POSITION
            new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),       // SemanticName.NORMAL
            new VertexElement(24, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0), // SemanticName.TEXCOORD0
            new VertexElement(32, VertexElementFormat.Vector3, VertexElementUsage.Tangent, 0),         // SemanticName.TANGENT
            new VertexElement(44, VertexElementFormat.Vector3, VertexElementUsage.Binormal, 0)         // SemanticName.BINORMAL
        );
    }
}
