/*
 * Camera contract: an orientation quaternion and position, read-only view, projection and combined
 * matrices, and the three axis vectors. It also has methods to aim, move, rotate in degrees, zoom
 * within bounds and set a perspective projection.
 */
namespace Sandbox.Utilities {
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;

    public interface ICamera {
        Quaternion Orientation { get; set; }

        Vector3 Position { get; set; }

        Matrix ProjectionMatrix { get; }

        Vector3 ViewDirection { get; }

        Matrix ViewMatrix { get; }

        Matrix ViewProjectionMatrix { get; }

        Vector3 XAxis { get; }

        Vector3 YAxis { get; }

        Vector3 ZAxis { get; }

        void LookAt(Vector3 target);
        void LookAt(Vector3 eye, Vector3 target, Vector3 up);
        void Move(float dx, float dy, float dz);
        void Move(Vector3 direction, Vector3 distance);
        void Perspective(float fovx, float aspect, float znear, float zfar);
        void Rotate(float headingDegrees, float pitchDegrees, float rollDegrees);
        void Zoom(float zoom, float minZoom, float maxZoom);
    }
}
