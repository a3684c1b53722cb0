/*
 * Wraps the compiled HealthHorizontalGradientEffectShader effect, which exposes world and
 * view-projection matrices, a health fraction, a tint and a colour texture under one technique.
 * The constructor loads the effect and caches one handle per input. The named properties share
 * those handles with the mapped ShaderGlobal_ members, which are World, ViewProjection and
 * Texture. Every other global throws, including Alpha and InverseTransposeWorld. Set the values,
 * call SetShaderVariant with 38, and then call Apply to commit pass 0.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib.Foundations;
using SandboxLib.Render;
using System;

namespace SandboxLib.Renderers.EffectWrappers.Autogen
{
    public class HealthHorizontalGradientEffectShader : IEffectWrapper, IEffectGlobalType
    {
        public Effect Effect { get; private set; }
        public EffectParameter _WorldParam;
        public EffectParameter _ViewProjectionParam;
        /// <summary>
        /// Backs CurrentHealthPercentage. The value goes to the shader unchanged, with no clamping
        /// or scaling here.
        /// </summary>
        public EffectParameter _CurrentHealthPercentageParam;
        public EffectParameter _TintParam;
        public EffectParameter _ColourmapParam;

        public Matrix World { get { return _WorldParam.GetValueMatrix(); } set { _WorldParam.SetValue(value); } }
        public Matrix ViewProjection { get { return _ViewProjectionParam.GetValueMatrix(); } set { _ViewProjectionParam.SetValue(value); } }
        public float CurrentHealthPercentage { get { return _CurrentHealthPercentageParam.GetValueSingle(); } set { _CurrentHealthPercentageParam.SetValue(value); } }
        /// <summary>
        /// Tint is read and written as a Vector4, and nothing here converts from another colour
        /// type.
        /// </summary>
        public Vector4 Tint { get { return _TintParam.GetValueVector4(); } set { _TintParam.SetValue(value); } }
        public Texture2D Colourmap { get { return _ColourmapParam.GetValueTexture2D(); } set { _ColourmapParam.SetValue(value); } }

        public HealthHorizontalGradientEffectShader()
        {
            // The asset path is relative to the content manager's root directory and uses a
            // backslash separator.
            Effect = DI.Import<ContentManager>().Load<Effect>("Shaders\\HealthHorizontalGradientEffectShader");
            _WorldParam = Effect.Parameters["World"];
            _ViewProjectionParam = Effect.Parameters["ViewProjection"];
            _CurrentHealthPercentageParam = Effect.Parameters["CurrentHealthPercentage"];
            _TintParam = Effect.Parameters["Tint"];
            _ColourmapParam = Effect.Parameters["Colourmap"];
        }

        /// <summary>
        /// Commits pass 0 with whatever health fraction, tint, matrices and texture are bound at
        /// that moment.
        /// </summary>
        public void Apply()
        {
            Effect.CurrentTechnique.Passes[0].Apply();
        }
        
        /// <summary>
        /// Shares the World handle with the World property above, so the two always agree.
        /// </summary>
        public Matrix ShaderGlobal_World { get { return _WorldParam.GetValueMatrix(); } set { _WorldParam.SetValue(value); } }
        public void Set_ShaderGlobal_World(ref Matrix value) { _WorldParam.SetValue(value); }
        /// <summary>
        /// View and Projection throw, because this effect takes only the combined ViewProjection
        /// matrix.
        /// </summary>
        public Matrix ShaderGlobal_View { get { throw new Exception(); } set { throw new Exception(); } }
        public void Set_ShaderGlobal_View(ref Matrix value) { throw new Exception(); }
        public Matrix ShaderGlobal_Projection { get { throw new Exception(); } set { throw new Exception(); } }
        public void Set_ShaderGlobal_Projection(ref Matrix value) { throw new Exception(); }
        public Matrix ShaderGlobal_InverseTransposeWorld { get { throw new Exception(); } set { throw new Exception(); } }
        public void Set_ShaderGlobal_InverseTransposeWorld(ref Matrix value) { throw new Exception(); }
        public Matrix ShaderGlobal_ViewProjection { get { return _ViewProjectionParam.GetValueMatrix(); } set { _ViewProjectionParam.SetValue(value); } }
        public void Set_ShaderGlobal_ViewProjection(ref Matrix value) { _ViewProjectionParam.SetValue(value); }
        public Matrix ShaderGlobal_InverseViewProjection { get { throw new Exception(); } set { throw new Exception(); } }
        public void Set_ShaderGlobal_InverseViewProjection(ref Matrix value) { throw new Exception(); }
        public Matrix[] ShaderGlobal_BonesArray { get { throw new Exception(); } set { throw new Exception(); } }
        public void Set_ShaderGlobal_BonesArray(ref Matrix[] value) { throw new Exception(); }
        /// <summary>
        /// The generic Texture global is stored on the Colourmap parameter.
        /// </summary>
        public Texture2D ShaderGlobal_Texture { get { return _ColourmapParam.GetValueTexture2D(); } set { _ColourmapParam.SetValue(value); } }
        /// <summary>
        /// Every global from NormalMap through Alpha throws, because no parameter of this effect
        /// backs them.
        /// </summary>
        public Texture2D ShaderGlobal_NormalMap { get { throw new Exception(); } set { throw new Exception(); } }
        public Texture2D ShaderGlobal_SpecularMap { get { throw new Exception(); } set { throw new Exception(); } }
        public Vector3 ShaderGlobal_CameraWorldPosition { get { throw new Exception(); } set { throw new Exception(); } }
        public Vector4 ShaderGlobal_Specular { get { throw new Exception(); } set { throw new Exception(); } }
        public float ShaderGlobal_SpecularIntensity { get { throw new Exception(); } set { throw new Exception(); } }
        public float ShaderGlobal_SpecularPower { get { throw new Exception(); } set { throw new Exception(); } }
        public float ShaderGlobal_Alpha { get { throw new Exception(); } set { throw new Exception(); } }

        /// <summary>
        /// Only the exact value 38 is accepted, and it maps to Standard. A value of 0, or any other
        /// value, throws, so a caller that uses a different variant value must not select this
        /// effect.
        /// </summary>
        public void SetShaderVariant(ShaderVariants variantsFlags)
        {
            if (variantsFlags == (ShaderVariants)38)
            {
                Effect.CurrentTechnique = Effect.Techniques["Standard"];
                return;
            }
            throw new Exception();
        }
    }
}
