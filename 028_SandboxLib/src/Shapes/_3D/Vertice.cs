/*
 * Plain mutable holder for a vertex's position, texture coordinate, normal and colour.
 */
using Microsoft.Xna.Framework;

namespace SandboxLib.Shapes._3D {
    public class Vertice {
        public Vector3 Position;
        public Vector2 TextureCoordinate;
        public Vector3 Normal;
        public Color Color;
    }
}
