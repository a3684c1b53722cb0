/*
 * Wraps the compiled CopyRenderTargetEffectShader effect, which takes a single Colourmap texture
 * and has one technique. The constructor loads the effect and caches the Colourmap parameter.
 * Callers bind the source texture, call SetShaderVariant, and then call Apply to commit pass 0.
 * Every shared ShaderGlobal_ member throws, so the effect can only be driven through its own
 * Colourmap property.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib.Foundations;
using SandboxLib.Render;
using System;

namespace SandboxLib.Renderers.EffectWrappers.Autogen
{
    public class CopyRenderTargetEffectShader : IEffectWrapper, IEffectGlobalType
    {
        public Effect Effect { get; private set; }
        /// <summary>
        /// Looked up once by name in the constructor and used by the Colourmap property for every
        /// read and write.
        /// </summary>
        public EffectParameter _ColourmapParam;

        /// <summary>
        /// The getter returns whatever is currently bound on the effect parameter; this class keeps
        /// no texture field of its own.
        /// </summary>
        public Texture2D Colourmap { get { return _ColourmapParam.GetValueTexture2D(); } set { _ColourmapParam.SetValue(value); } }

        public CopyRenderTargetEffectShader()
        {
            Effect = DI.Import<ContentManager>().Load<Effect>("Shaders\\CopyRenderTargetEffectShader");
            _ColourmapParam = Effect.Parameters["Colourmap"];
        }

        /// <summary>
        /// Commits pass 0 of the current technique with the Colourmap bound at the time of the
        /// call.
        /// </summary>
        public void Apply()
        {
            Effect.CurrentTechnique.Passes[0].Apply();
        }
        
        /// <summary>
        /// Every member from here through ShaderGlobal_Alpha throws on access, because no global is
        /// mapped to this effect's parameter.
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
        /// The only accepted value is exactly 4, which maps to the technique named Standard. A
        /// value of 0, and every other value, reaches the throw, so a caller must pass 4 even for
        /// this single-technique effect.
        /// </summary>
        public void SetShaderVariant(ShaderVariants variantsFlags)
        {
            if (variantsFlags == (ShaderVariants)4)
            {
                Effect.CurrentTechnique = Effect.Techniques["Standard"];
                return;
            }
            // CurrentTechnique is left as it was when the value is not 4.
            throw new Exception();
        }
    }
}
