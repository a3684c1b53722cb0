using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using SandboxLib.Foundations;

namespace Sandbox.Utilities
{
    public class Camera
    {
        public enum Behavior
        {
            FirstPerson,
            Orbit,
        }
    }

    /// <summary>
    /// The editor's view camera: a position and orientation looking down its -Z axis, with a
    /// projection. In orbit it stays OrbitOffsetDistance back from the point it looks at, turned
    /// around it by dragging with the right mouse button (or the bound keys) and zoomed by the
    /// wheel; first person it moves with the bound keys.
    /// </summary>
    public class OldCamera : IView, IProjection
    {
        public Vector3 Position { get; set; }

        public Quaternion Orientation { get; set; } = Quaternion.Identity;

        public Matrix ProjectionMatrix { get; set; } = Matrix.Identity;

        public int Width { get; set; }

        public int Height { get; set; }

        public Matrix ViewMatrix
        {
            get => Matrix.Invert(Matrix.CreateFromQuaternion(Orientation) * Matrix.CreateTranslation(Position));
            set
            {
                Matrix.Invert(value).Decompose(out _, out var orientation, out var position);
                Orientation = orientation;
                Position = position;
            }
        }

        public Matrix ViewProjectionMatrix => ViewMatrix * ProjectionMatrix;

        public Vector3 ViewDirection => Vector3.Transform(Vector3.Forward, Orientation);

        public Camera.Behavior CurrentBehavior { get; set; } = Camera.Behavior.FirstPerson;

        public Vector3 Up { get; set; } = Vector3.Up;

        /// <summary>
        /// First person: the speed reached, and how fast it is reached, in units per second.
        /// </summary>
        public Vector3 Velocity { get; set; } = Vector3.One;

        public Vector3 Acceleration { get; set; } = Vector3.One;

        public float OrbitOffsetDistance { get; set; }

        /// <summary>
        /// The orbit distance stays between these, whichever is the larger.
        /// </summary>
        public float OrbitMinZoom { get; set; }

        public float OrbitMaxZoom { get; set; } = float.MaxValue;

        public bool ClickAndDragMouseRotation { get; set; }

        /// <summary>
        /// Orbit distance per wheel notch.
        /// </summary>
        public float MouseWheelSpeed { get; set; } = 1;

        Keys forward = Keys.W, back = Keys.S, left = Keys.A, right = Keys.D, up = Keys.E, down = Keys.Q;
        Vector3 speed;
        MouseState lastMouse;
        bool hasLastMouse;

        public static OldCamera Default(GraphicsDevice device, Matrix? projection, Vector3 up)
        {
            var viewport = device.Viewport;
            var camera = new OldCamera { Up = up, Width = viewport.Width, Height = viewport.Height };
            camera.Perspective(projection ?? Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver4, viewport.AspectRatio, 1, 100000));
            return camera;
        }

        /// <summary>
        /// The model viewer's keys: arrows move and Page Up/Down rise and fall.
        /// </summary>
        public void AssignKeyBindingsForModelViewer()
        {
            forward = Keys.Up;
            back = Keys.Down;
            left = Keys.Left;
            right = Keys.Right;
            up = Keys.PageUp;
            down = Keys.PageDown;
        }

        /// <summary>
        /// The point looked at last, which the orbit circles.
        /// </summary>
        Vector3 target;

        public void LookAt(Vector3 eye, Vector3 target, Vector3 up)
        {
            Position = eye;
            this.target = target;
            Orientation = Quaternion.CreateFromRotationMatrix(Matrix.Invert(Matrix.CreateLookAt(eye, target, up)));
        }

        public void Perspective(Matrix projection)
        {
            ProjectionMatrix = projection;
        }

        public void Update(TimeSpan elapsed, MouseState mouse, KeyboardState keyboard)
        {
            var seconds = (float)elapsed.TotalSeconds;
            var last = hasLastMouse ? lastMouse : mouse;
            lastMouse = mouse;
            hasLastMouse = true;

            var direction = new Vector3(
                (keyboard.IsKeyDown(right) ? 1 : 0) - (keyboard.IsKeyDown(left) ? 1 : 0),
                (keyboard.IsKeyDown(up) ? 1 : 0) - (keyboard.IsKeyDown(down) ? 1 : 0),
                (keyboard.IsKeyDown(back) ? 1 : 0) - (keyboard.IsKeyDown(forward) ? 1 : 0));

            if (CurrentBehavior == Camera.Behavior.Orbit)
            {
                var distance = OrbitOffsetDistance - (mouse.ScrollWheelValue - last.ScrollWheelValue) / 120f * MouseWheelSpeed;
                OrbitOffsetDistance = MathHelper.Clamp(distance, Math.Min(OrbitMinZoom, OrbitMaxZoom), Math.Max(OrbitMinZoom, OrbitMaxZoom));

                var turning = !ClickAndDragMouseRotation || mouse.RightButton == ButtonState.Pressed;
                var heading = (turning ? mouse.X - last.X : 0) * 0.3f + direction.X * 90 * seconds;
                var pitch = (turning ? mouse.Y - last.Y : 0) * 0.3f - direction.Z * 90 * seconds;
                var turn = Quaternion.CreateFromAxisAngle(Up, MathHelper.ToRadians(-heading));
                Orientation = Quaternion.Normalize(turn * Orientation * Quaternion.CreateFromAxisAngle(Vector3.Right, MathHelper.ToRadians(-pitch)));
                Position = target - ViewDirection * OrbitOffsetDistance;
                return;
            }

            // First person: the speed moves towards Velocity along the pressed directions.
            var goal = direction * Velocity;
            speed = new Vector3(Approach(speed.X, goal.X, Acceleration.X * seconds), Approach(speed.Y, goal.Y, Acceleration.Y * seconds), Approach(speed.Z, goal.Z, Acceleration.Z * seconds));
            Position += Vector3.Transform(speed * seconds, Orientation);
        }

        static float Approach(float value, float goal, float step)
        {
            return value < goal ? Math.Min(goal, value + step) : Math.Max(goal, value - step);
        }
    }
}
