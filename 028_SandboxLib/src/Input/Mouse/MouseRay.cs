/*
 * Casts a world-space ray from the camera through the pointer by unprojecting its screen position
 * at near and far depth, using the view and projection given at construction. UpdateMouseRay must
 * be called each frame, after the mouse and camera have been updated, for Ray to follow them;
 * until the first call Ray holds its default value.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib.Foundations;

namespace SandboxLib.Input.Mouse
{
    public class MouseRay
    {

        //dependencies
        private readonly GraphicsDevice device;
        public readonly Mouse mouse;
        private readonly IView view;
        private readonly IProjection projection;

        public Ray Ray { get; private set; }

        public MouseRay(Mouse depMouse, IView depView, IProjection depProjection, GraphicsDevice depDevice = null)
        {
            mouse = depMouse;
            view = depView;
            projection = depProjection;
            device = depDevice ?? DI.Import<GraphicsDevice>();
        }

        public void UpdateMouseRay(Viewport? viewPortOverride = null)//necessary for offscreen rendering
        {
            var curMPosition = mouse.curState.Position;

            // Depths 0 and 1 select points on the near and far clip planes under the default
            // viewport depth range.
            Vector3 nearPoint = new Vector3(curMPosition.X, curMPosition.Y, 0);
            Vector3 farPoint = new Vector3(curMPosition.X, curMPosition.Y, 1);

            var viewport = viewPortOverride ?? device.Viewport;
            // An identity world matrix leaves the unprojected points in world space.
            Matrix world = Matrix.Identity;

            Vector3 nearVec = viewport.Unproject(nearPoint,
                projection.ProjectionMatrix, view.ViewMatrix, world);
            // Subtracting the near point turns the far point into a direction, which is then
            // normalized; the ray's origin stays on the near plane.
            Vector3 farVec = viewport.Unproject(farPoint,
                projection.ProjectionMatrix, view.ViewMatrix, world) - nearVec;
            farVec.Normalize();
            Ray = new Ray(nearVec, farVec);
        }
    }
}
