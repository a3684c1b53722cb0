/*
 * Wraps the compiled ClearGBufferEffectShader effect so a renderer can select its technique and
 * apply it; no effect parameters are exposed. The constructor loads the effect, SetShaderVariant
 * picks the technique, and Apply commits the first pass of whichever technique is current. Every
 * shared ShaderGlobal_ member throws. Code that pushes camera, world or material globals through
 * IEffectGlobalType must therefore skip this wrapper.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib.Foundations;
using SandboxLib.Render;
using System;

namespace SandboxLib.Renderers.EffectWrappers.Autogen
{
    public class ClearGBufferEffectShader : IEffectWrapper, IEffectGlobalType
    {
        /// <summary>
        /// Set once in the constructor. ContentManager.Load caches assets by name, so wrappers
        /// loaded through the same manager hold the same Effect object.
        /// </summary>
        public Effect Effect { get; private set; }

        public ClearGBufferEffectShader()
        {
            Effect = DI.Import<ContentManager>().Load<Effect>("Shaders\\ClearGBufferEffectShader");
        }

        /// <summary>
        /// Applies only pass 0. Call SetShaderVariant first, or the effect's existing
        /// CurrentTechnique is used.
        /// </summary>
        public void Apply()
        {
            Effect.CurrentTechnique.Passes[0].Apply();
        }
        
        /// <summary>
        /// Each getter, setter and ref setter from here through ShaderGlobal_Alpha throws, so any
        /// read or write of a shared global fails at run time instead of being ignored.
        /// </summary>
        public Matrix ShaderGlobal_World { get { throw new Exception(); } set { throw new Exception(); } }
        public void Set_ShaderGlobal_World(ref Matrix value) { throw new Exception(); }
        public Matrix ShaderGlobal_View { get { throw new Exception(); } set { throw new Exception(); } }
        public void Set_ShaderGlobal_View(ref Matrix value) { throw new Exception(); }
        public Matrix ShaderGlobal_Projection { get { throw new Exception(); } set { throw new Exception(); } }
        public void Set_ShaderGlobal_Projection(ref Matrix value) { throw new Exception(); }
        public Matrix ShaderGlobal_InverseTransposeWorld { get { throw new Exception(); } set { throw new Exception(); } }
        public void Set_ShaderGlobal_InverseTransposeWorld(ref Matrix value) { throw new Exception(); }
        public Matrix ShaderGlobal_ViewProjection { get { throw new Exception(); } set { throw new Exception(); } }
        public void Set_ShaderGlobal_ViewProjection(ref Matrix value) { throw new Exception(); }
        public Matrix ShaderGlobal_InverseViewProjection { get { throw new Exception(); } set { throw new Exception(); } }
        public void Set_ShaderGlobal_InverseViewProjection(ref Matrix value) { throw new Exception(); }
        public Matrix[] ShaderGlobal_BonesArray { get { throw new Exception(); } set { throw new Exception(); } }
        public void Set_ShaderGlobal_BonesArray(ref Matrix[] value) { throw new Exception(); }
        public Texture2D ShaderGlobal_Texture { get { throw new Exception(); } set { throw new Exception(); } }
        public Texture2D ShaderGlobal_NormalMap { get { throw new Exception(); } set { throw new Exception(); } }
        public Texture2D ShaderGlobal_SpecularMap { get { throw new Exception(); } set { throw new Exception(); } }
        public Vector3 ShaderGlobal_CameraWorldPosition { get { throw new Exception(); } set { throw new Exception(); } }
        public Vector4 ShaderGlobal_Specular { get { throw new Exception(); } set { throw new Exception(); } }
        public float ShaderGlobal_SpecularIntensity { get { throw new Exception(); } set { throw new Exception(); } }
        public float ShaderGlobal_SpecularPower { get { throw new Exception(); } set { throw new Exception(); } }
        public float ShaderGlobal_Alpha { get { throw new Exception(); } set { throw new Exception(); } }

        /// <summary>
        /// Compares the whole value exactly, not bit by bit. Only 0 selects Standard, and any other
        /// value, even one with a single extra flag set, reaches the throw.
        /// </summary>
        public void SetShaderVariant(ShaderVariants variantsFlags)
        {
            if (variantsFlags == (ShaderVariants)0)
            {
                Effect.CurrentTechnique = Effect.Techniques["Standard"];
                return;
            }
            // CurrentTechnique is left unchanged when this throws.
            throw new Exception();
        }
    }
}
