using Microsoft.Xna.Framework;

namespace Sandbox.Utilities
{
    /// <summary>
    /// The editor's view camera: a position and orientation looking down its -Z axis, with a
    /// projection.
    /// </summary>
    public class OldCamera
    {
        public Vector3 Position { get; set; }

        public Quaternion Orientation { get; set; } = Quaternion.Identity;

        public Matrix ProjectionMatrix { get; private set; } = Matrix.Identity;

        public Matrix ViewMatrix => Matrix.Invert(Matrix.CreateFromQuaternion(Orientation) * Matrix.CreateTranslation(Position));

        public Vector3 ViewDirection => Vector3.Transform(Vector3.Forward, Orientation);

        public void LookAt(Vector3 eye, Vector3 target, Vector3 up)
        {
            Position = eye;
            Orientation = Quaternion.CreateFromRotationMatrix(Matrix.Invert(Matrix.CreateLookAt(eye, target, up)));
        }

        public void Perspective(Matrix projection)
        {
            ProjectionMatrix = projection;
        }
    }
}
