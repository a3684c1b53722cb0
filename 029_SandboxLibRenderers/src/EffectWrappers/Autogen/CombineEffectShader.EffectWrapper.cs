/*
 * Wraps the compiled CombineEffectShader effect, which exposes four texture inputs and two
 * selectable techniques. The constructor loads the effect and caches one EffectParameter per
 * texture. The Colourmap, Lightmap, Depthmap and Colourmap2 properties then read and write those
 * handles directly. A caller binds the textures, chooses a variant with SetShaderVariant, and then
 * calls Apply, which commits the first pass with the values bound at that moment. None of the
 * shared ShaderGlobal_ members is backed by a parameter, and each one throws.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib.Foundations;
using SandboxLib.Render;
using System;

namespace SandboxLib.Renderers.EffectWrappers.Autogen
{
    public class CombineEffectShader : IEffectWrapper, IEffectGlobalType
    {
        public Effect Effect { get; private set; }
        /// <summary>
        /// Public handles are fetched by name once in the constructor, so property access needs no
        /// lookup by name on each call.
        /// </summary>
        public EffectParameter _ColourmapParam;
        public EffectParameter _LightmapParam;
        public EffectParameter _DepthmapParam;
        public EffectParameter _Colourmap2Param;

        /// <summary>
        /// Setting a texture stores it on the effect parameter. A change made after Apply reaches
        /// the device only when Apply runs again.
        /// </summary>
        public Texture2D Colourmap { get { return _ColourmapParam.GetValueTexture2D(); } set { _ColourmapParam.SetValue(value); } }
        public Texture2D Lightmap { get { return _LightmapParam.GetValueTexture2D(); } set { _LightmapParam.SetValue(value); } }
        public Texture2D Depthmap { get { return _DepthmapParam.GetValueTexture2D(); } set { _DepthmapParam.SetValue(value); } }
        public Texture2D Colourmap2 { get { return _Colourmap2Param.GetValueTexture2D(); } set { _Colourmap2Param.SetValue(value); } }

        public CombineEffectShader()
        {
            Effect = DI.Import<ContentManager>().Load<Effect>("Shaders\\CombineEffectShader");
            // These names must match the shader's parameter names exactly, because the four
            // properties rely on the cached handles.
            _ColourmapParam = Effect.Parameters["Colourmap"];
            _LightmapParam = Effect.Parameters["Lightmap"];
            _DepthmapParam = Effect.Parameters["Depthmap"];
            _Colourmap2Param = Effect.Parameters["Colourmap2"];
        }

        /// <summary>
        /// Both techniques are committed through pass 0 alone, using whichever one SetShaderVariant
        /// left current.
        /// </summary>
        public void Apply()
        {
            Effect.CurrentTechnique.Passes[0].Apply();
        }
        
        /// <summary>
        /// Every member from here through ShaderGlobal_Alpha throws, including the ref setters,
        /// because no global is mapped to a parameter of this effect.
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
        /// Uses exact matches only: 0 gives Standard and 4 gives AlsoOutputDepthToRT2. A value such
        /// as 4 combined with any other flag equals neither and throws.
        /// </summary>
        public void SetShaderVariant(ShaderVariants variantsFlags)
        {
            if (variantsFlags == (ShaderVariants)0)
            {
                Effect.CurrentTechnique = Effect.Techniques["Standard"];
                return;
            }
            if (variantsFlags == (ShaderVariants)4)
            {
                Effect.CurrentTechnique = Effect.Techniques["AlsoOutputDepthToRT2"];
                return;
            }
            // Reached for every value other than 0 and 4, and CurrentTechnique keeps its prior
            // value.
            throw new Exception();
        }
    }
}
