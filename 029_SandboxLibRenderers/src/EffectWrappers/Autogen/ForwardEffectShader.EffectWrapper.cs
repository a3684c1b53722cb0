/*
 * Wraps the compiled ForwardEffectShader effect, which exposes world, view-projection,
 * inverse-transpose-world, alpha, bone and colour-texture parameters and seven techniques. The
 * constructor loads the effect and caches one EffectParameter per input. The named properties and
 * the matching ShaderGlobal_ members read and write those same handles, so either route updates
 * the same value. The globals with no mapping (View, Projection, InverseViewProjection, NormalMap,
 * SpecularMap, CameraWorldPosition, Specular, SpecularIntensity and SpecularPower) throw. A caller
 * sets parameters and a variant, then calls Apply to commit pass 0.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib.Foundations;
using SandboxLib.Render;
using System;

namespace SandboxLib.Renderers.EffectWrappers.Autogen
{
    public class ForwardEffectShader : IEffectWrapper, IEffectGlobalType
    {
        public Effect Effect { get; private set; }
        public EffectParameter _WorldParam;
        public EffectParameter _ViewProjectionParam;
        public EffectParameter _InverseTransposeWorldParam;
        public EffectParameter _AlphaParam;
        public EffectParameter _BoneTransformsParam;
        public EffectParameter _ColourmapParam;

        public Matrix World { get { return _WorldParam.GetValueMatrix(); } set { _WorldParam.SetValue(value); } }
        public Matrix ViewProjection { get { return _ViewProjectionParam.GetValueMatrix(); } set { _ViewProjectionParam.SetValue(value); } }
        public Matrix InverseTransposeWorld { get { return _InverseTransposeWorldParam.GetValueMatrix(); } set { _InverseTransposeWorldParam.SetValue(value); } }
        public float Alpha { get { return _AlphaParam.GetValueSingle(); } set { _AlphaParam.SetValue(value); } }
        /// <summary>
        /// The getter always requests 72 matrices from the parameter, whatever the length of the
        /// array last set.
        /// </summary>
        public Matrix[] BoneTransforms { get { return _BoneTransformsParam.GetValueMatrixArray(72); } set { _BoneTransformsParam.SetValue(value); } }
        public Texture2D Colourmap { get { return _ColourmapParam.GetValueTexture2D(); } set { _ColourmapParam.SetValue(value); } }

        public ForwardEffectShader()
        {
            Effect = DI.Import<ContentManager>().Load<Effect>("Shaders\\ForwardEffectShader");
            // The handles are cached here, and the ShaderGlobal_ members below share them with the
            // named properties.
            _WorldParam = Effect.Parameters["World"];
            _ViewProjectionParam = Effect.Parameters["ViewProjection"];
            _InverseTransposeWorldParam = Effect.Parameters["InverseTransposeWorld"];
            _AlphaParam = Effect.Parameters["Alpha"];
            _BoneTransformsParam = Effect.Parameters["BoneTransforms"];
            _ColourmapParam = Effect.Parameters["Colourmap"];
        }

        /// <summary>
        /// Commits pass 0 with the values bound at call time, so set the matrices, alpha, bones and
        /// texture before calling it.
        /// </summary>
        public void Apply()
        {
            Effect.CurrentTechnique.Passes[0].Apply();
        }
        
        /// <summary>
        /// Uses the same handle as World, so setting either one overwrites the value seen through
        /// the other.
        /// </summary>
        public Matrix ShaderGlobal_World { get { return _WorldParam.GetValueMatrix(); } set { _WorldParam.SetValue(value); } }
        /// <summary>
        /// The ref argument is only read here, and its value is stored through the World handle.
        /// </summary>
        public void Set_ShaderGlobal_World(ref Matrix value) { _WorldParam.SetValue(value); }
        /// <summary>
        /// View and Projection have no parameter in this effect and throw; ViewProjection carries
        /// the combined matrix instead.
        /// </summary>
        public Matrix ShaderGlobal_View { get { throw new Exception(); } set { throw new Exception(); } }
        public void Set_ShaderGlobal_View(ref Matrix value) { throw new Exception(); }
        public Matrix ShaderGlobal_Projection { get { throw new Exception(); } set { throw new Exception(); } }
        public void Set_ShaderGlobal_Projection(ref Matrix value) { throw new Exception(); }
        public Matrix ShaderGlobal_InverseTransposeWorld { get { return _InverseTransposeWorldParam.GetValueMatrix(); } set { _InverseTransposeWorldParam.SetValue(value); } }
        public void Set_ShaderGlobal_InverseTransposeWorld(ref Matrix value) { _InverseTransposeWorldParam.SetValue(value); }
        public Matrix ShaderGlobal_ViewProjection { get { return _ViewProjectionParam.GetValueMatrix(); } set { _ViewProjectionParam.SetValue(value); } }
        public void Set_ShaderGlobal_ViewProjection(ref Matrix value) { _ViewProjectionParam.SetValue(value); }
        public Matrix ShaderGlobal_InverseViewProjection { get { throw new Exception(); } set { throw new Exception(); } }
        public void Set_ShaderGlobal_InverseViewProjection(ref Matrix value) { throw new Exception(); }
        /// <summary>
        /// Uses the same 72-matrix read and the same handle as BoneTransforms.
        /// </summary>
        public Matrix[] ShaderGlobal_BonesArray { get { return _BoneTransformsParam.GetValueMatrixArray(72); } set { _BoneTransformsParam.SetValue(value); } }
        public void Set_ShaderGlobal_BonesArray(ref Matrix[] value) { _BoneTransformsParam.SetValue(value); }
        /// <summary>
        /// The generic Texture global maps onto the Colourmap parameter.
        /// </summary>
        public Texture2D ShaderGlobal_Texture { get { return _ColourmapParam.GetValueTexture2D(); } set { _ColourmapParam.SetValue(value); } }
        /// <summary>
        /// The normal-map, specular-map, camera-position and specular globals have no mapping here
        /// and throw.
        /// </summary>
        public Texture2D ShaderGlobal_NormalMap { get { throw new Exception(); } set { throw new Exception(); } }
        public Texture2D ShaderGlobal_SpecularMap { get { throw new Exception(); } set { throw new Exception(); } }
        public Vector3 ShaderGlobal_CameraWorldPosition { get { throw new Exception(); } set { throw new Exception(); } }
        public Vector4 ShaderGlobal_Specular { get { throw new Exception(); } set { throw new Exception(); } }
        public float ShaderGlobal_SpecularIntensity { get { throw new Exception(); } set { throw new Exception(); } }
        public float ShaderGlobal_SpecularPower { get { throw new Exception(); } set { throw new Exception(); } }
        /// <summary>
        /// Alpha is mapped to the shared global, so generic code can set it without knowing the
        /// concrete wrapper type.
        /// </summary>
        public float ShaderGlobal_Alpha { get { return _AlphaParam.GetValueSingle(); } set { _AlphaParam.SetValue(value); } }

        /// <summary>
        /// Uses exact value matches: 38 Standard, 1 VertexColour, 2 VertexNormal, 3
        /// VertexColourNormal, 46 Animated, 11 VertexColourNormal_Animated, 16 VertexColourLine.
        /// For example, 3 selects VertexColourNormal and not VertexColour, because no bit test is
        /// done. A value not in this list, such as 0, throws.
        /// </summary>
        public void SetShaderVariant(ShaderVariants variantsFlags)
        {
            if (variantsFlags == (ShaderVariants)38)
            {
                Effect.CurrentTechnique = Effect.Techniques["Standard"];
                return;
            }
            if (variantsFlags == (ShaderVariants)1)
            {
                Effect.CurrentTechnique = Effect.Techniques["VertexColour"];
                return;
            }
            if (variantsFlags == (ShaderVariants)2)
            {
                Effect.CurrentTechnique = Effect.Techniques["VertexNormal"];
                return;
            }
            if (variantsFlags == (ShaderVariants)3)
            {
                Effect.CurrentTechnique = Effect.Techniques["VertexColourNormal"];
                return;
            }
            if (variantsFlags == (ShaderVariants)46)
            {
                Effect.CurrentTechnique = Effect.Techniques["Animated"];
                return;
            }
            if (variantsFlags == (ShaderVariants)11)
            {
                Effect.CurrentTechnique = Effect.Techniques["VertexColourNormal_Animated"];
                return;
            }
            if (variantsFlags == (ShaderVariants)16)
            {
                Effect.CurrentTechnique = Effect.Techniques["VertexColourLine"];
                return;
            }
            // CurrentTechnique is left as it was when no case matches.
            throw new Exception();
        }
    }
}
