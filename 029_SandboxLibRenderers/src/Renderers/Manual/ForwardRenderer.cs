/*
 * Extends the generated forward renderer so that setting the world matrix, by property or by ref
 * setter, also sets the inverse-transpose world matrix used for normals. The forward shader starts
 * fully opaque.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib;
using SandboxLib.Foundations;
using SandboxLib.Renderers.Renderers.Autogen;

namespace SandboxLib.Renderers.Renderers.Manual
{
    /// <summary>
    /// needs to be manually updated with Autogen/ForwardRenderer.cs
    /// </summary>
    public class ForwardRenderer : ForwardRendererAutogen
    {
        #region Initialization
        public ForwardRenderer(GraphicsDevice device)
            : base(device)
        {
            // Alpha starts at 1 so that geometry draws opaque until a caller changes it.
            ForwardEffectShader.Alpha = 1f;
        }
        #endregion Initialization

        #region Manual Autogen storage
        /// <summary>
        /// This setter and Set_ShaderGlobal_World compute the same derived value and must change
        /// together.
        /// </summary>
        public override Matrix ShaderGlobal_World
        {
            get
            {
                return base.ShaderGlobal_World;
            }
            set
            {
                base.ShaderGlobal_World = value;

                //NOTE: this depends on world
                Matrix inverseTransposeWorld;
                // Transpose then invert yields the inverse transpose; for a pure rotation it
                // equals the world matrix itself.
                Matrix.Transpose(ref value, out inverseTransposeWorld);
                Matrix.Invert(ref inverseTransposeWorld, out inverseTransposeWorld);
                base.ShaderGlobal_InverseTransposeWorld = inverseTransposeWorld;
            }
        }

        public override void Set_ShaderGlobal_World(ref Matrix value)
        {
            base.Set_ShaderGlobal_World(ref value);

            Matrix inverseTransposeWorld;
            Matrix.Transpose(ref value, out inverseTransposeWorld);
            Matrix.Invert(ref inverseTransposeWorld, out inverseTransposeWorld);
            Set_ShaderGlobal_InverseTransposeWorld(ref inverseTransposeWorld);
        }
        #endregion manual autogen
    }
}
