/*
 * Draws with a real MonoGame graphics device into a 64 × 64 off-screen target and reads pixels
 * back to check the result. The constructor runs one frame so the device exists, then registers
 * the device and a blank texture in DI under this test type and creates the target. Dispose clears
 * exactly those registrations and releases the target and the game. Each test binds the target,
 * clears it to black, draws, and then samples pixels through PixelAt.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib.Foundations;
using SandboxLib.Render;
using SandboxLib.Render._2D;
using SandboxLib.Renderers.Renderers.Autogen;
using SandboxLib.Shapes._3D;
using SandboxLib.Textures;
using Xunit;

namespace SandboxLib.Tests
{
    // Runs under Xvfb with Mesa: MonoGame needs a window for its OpenGL device.
    public class GraphicsTests : IDisposable
    {
        /// <summary>
        /// The GraphicsDeviceManager is not stored; the constructor only creates it for the game
        /// and asks for the HiDef profile.
        /// </summary>
        class DeviceGame : Game
        {
            public DeviceGame()
            {
                new GraphicsDeviceManager(this) { GraphicsProfile = GraphicsProfile.HiDef };
            }
        }

        readonly DeviceGame game = new DeviceGame();
        readonly GraphicsDevice device;
        readonly RenderTarget2D target;

        public GraphicsTests()
        {
            // One frame is enough to initialize the game so GraphicsDevice is no longer null.
            game.RunOneFrame();
            device = game.GraphicsDevice;
            // Keying the registrations by this type lets Dispose remove them with one Clear call.
            DI.Register(device, typeof(GraphicsTests));
            DI.Register(new BlankTexture(), typeof(GraphicsTests));
            // The 24-bit depth buffer is there for the 3D quad test.
            target = new RenderTarget2D(device, 64, 64, false, SurfaceFormat.Color, DepthFormat.Depth24);
        }

        public void Dispose()
        {
            DI.Clear(typeof(GraphicsTests));
            target.Dispose();
            game.Dispose();
        }

        /// <summary>
        /// Unbinds the target before reading all of its pixels. The array is row-major, so (50, 30)
        /// is at index 30 × 64 + 50 = 1970.
        /// </summary>
        Color PixelAt(int x, int y)
        {
            device.SetRenderTarget(null);
            var pixels = new Color[64 * 64];
            target.GetData(pixels);
            return pixels[y * 64 + x];
        }

        [Fact]
        public void TheSpriteRendererDrawsNestedSectionsIntoATarget()
        {
            var sprites = new SpriteRenderer();
            device.SetRenderTarget(target);
            device.Clear(Color.Black);
            sprites.DrawSection(SpriteEffectState.Default, () =>
            {
                // Red fills columns 0–31 and lime fills columns 32–63, drawn from a section nested
                // inside another. The two sample points fall one in each half.
                sprites.Batch.Draw(sprites.BlankTexture, new Rectangle(0, 0, 32, 64), Color.Red);
                sprites.DrawSection(SpriteEffectState.Default, () => sprites.Batch.Draw(sprites.BlankTexture, new Rectangle(32, 0, 32, 64), Color.Lime));
            });

            Assert.Equal(Color.Red, PixelAt(10, 30));
            Assert.Equal(Color.Lime, PixelAt(50, 30));
        }

        [Fact]
        public void TheSkinnedRendererDrawsATexturedQuad()
        {
            var renderer = new SkinnedEffectRenderer(device);
            // Full ambient light leaves the blue texture's color unchanged, so the center pixel
            // can be compared exactly.
            renderer.SkinnedEffect.AmbientLightColor = Vector3.One;
            // The camera sits 2 units in front of the origin and looks at it. The quad has an
            // identity world matrix, so it covers the center pixel but, as the test expects, not
            // the corner.
            renderer.ShaderGlobal_View = Matrix.CreateLookAt(new Vector3(0, 0, 2), Vector3.Zero, Vector3.Up);
            renderer.ShaderGlobal_Projection = Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver4, 1, 0.1f, 10);
            var quad = new Quad(device) { World = Matrix.Identity, DiffuseTexture = new BlankTexture(Color.Blue) };

            device.SetRenderTarget(target);
            device.Clear(Color.Black);
            // CullNone draws the quad whatever its winding order.
            renderer.Render(0, r => r.WithStates(null, null, RasterizerState.CullNone, () => quad.Render(r)));

            Assert.Equal(Color.Blue, PixelAt(32, 32));
            Assert.Equal(Color.Black, PixelAt(1, 1));
        }
    }
}
