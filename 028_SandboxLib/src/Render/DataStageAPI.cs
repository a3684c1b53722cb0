/*
 * Declares the rendering contracts built on XNA types. IEffectGlobalType holds shader globals:
 * matrices, a bone array, textures, camera position and specular and alpha values, each matrix
 * settable through a property or a ref-taking method. IEffectWrapper adds the underlying Effect
 * and variant selection, and IMessageRenderer adds the device, indexed render stages, per-stage
 * data and render-state scoping. ShaderVariants is a flags enum whose low members each take one
 * bit, and whose later members are aliases equal to a single bit or to a combination of them.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace SandboxLib.Render
{
    /// <summary>
    /// Takes untyped object data, matching the object parameter of SendDataForCurrentStage.
    /// </summary>
    public delegate void DataStageEventHandler(object data);

    public interface IEffectGlobalType
    {
        Matrix ShaderGlobal_World { get; set; }
        Matrix ShaderGlobal_View { get; set; }
        Matrix ShaderGlobal_Projection { get; set; }
        Matrix ShaderGlobal_InverseTransposeWorld { get; set; }
        Matrix ShaderGlobal_ViewProjection { get; set; }
        Matrix ShaderGlobal_InverseViewProjection { get; set; }
        Matrix[] ShaderGlobal_BonesArray { get; set; }

        /// <summary>
        /// These mirror the matrix properties above but pass the Matrix struct by reference instead
        /// of by value.
        /// </summary>
        void Set_ShaderGlobal_World(ref Matrix value);
        void Set_ShaderGlobal_View(ref Matrix value);
        void Set_ShaderGlobal_Projection(ref Matrix value);
        void Set_ShaderGlobal_InverseTransposeWorld(ref Matrix value);
        void Set_ShaderGlobal_ViewProjection(ref Matrix value);
        void Set_ShaderGlobal_InverseViewProjection(ref Matrix value);
        /// <summary>
        /// Taking the array by ref lets an implementation replace the caller's array reference, not
        /// just its contents.
        /// </summary>
        void Set_ShaderGlobal_BonesArray(ref Matrix[] boneAbsTransforms);
        Texture2D ShaderGlobal_Texture { get; set; }
        Texture2D ShaderGlobal_NormalMap { get; set; }
        Texture2D ShaderGlobal_SpecularMap { get; set; }
        Vector3 ShaderGlobal_CameraWorldPosition { get; set; }
        Vector4 ShaderGlobal_Specular { get; set; }
        float ShaderGlobal_SpecularIntensity { get; set; }
        float ShaderGlobal_SpecularPower { get; set; }
        float ShaderGlobal_Alpha { get; set; }
    }

    public interface IEffectWrapper : IEffectGlobalType
    {
        Effect Effect { get; }
        /// <summary>
        /// The argument is a bitwise OR of variants, e.g. Vertex_Normal | Normal_FromNormalMap is 2
        /// | 64 = 66.
        /// </summary>
        void SetShaderVariant(ShaderVariants variantsFlags);
    }

    public interface IMessageRenderer : IEffectGlobalType
    {
        IEffectWrapper activeEffect { get; }
        GraphicsDevice Device { get; set; }
        int UserStagesCount { get; }
        void WithStates(BlendState blend, DepthStencilState depth, RasterizerState raster, Action renderAction);
        void SetShaderVariant(ShaderVariants variantsFlags);
        void EachShaderPassApply(Action renderAction);
        /// <summary>
        /// The stage is an int index; UserStagesCount reports how many user stages exist, and the
        /// callback receives this renderer.
        /// </summary>
        bool Render(int stage, Action<IMessageRenderer> renderAction);
        void SendDataForCurrentStage(object value);
        Effect GetShaderEffectToDrawWith();
    }

    /// <summary>
    /// Flags lets values combine; each base member below occupies one distinct bit from 1 &lt;&lt;
    /// 0 to 1 &lt;&lt; 23.
    /// </summary>
    [System.Flags]
    public enum ShaderVariants
    {
        /// <summary>
        /// Zero is the empty set, so HasFlag(None) is true for any value.
        /// </summary>
        None = 0,

        Vertex_Colour = 1 << 0,
        Vertex_Normal = 1 << 1,
        Vertex_TexCoords = 1 << 2,
        Vertex_Skinned = 1 << 3,
        Vertex_Colour_LineBias = 1 << 4,


        Colour_FromTexture = 1 << 5,
        Normal_FromNormalMap = 1 << 6,

        PassInstanceBuffer = 1 << 7,

        Deferred_CurveXY = 1 << 8,
        Spec_FromSpecularMap = 1 << 9,

        // The deferred and water renderers' (029) names for their effects' techniques.
        Outside = 1 << 10,
        NotOutside = 1 << 11,
        Debug = 1 << 12,
        Instancing = 1 << 13,
        Vertex_ColourMap = 1 << 14,
        Vertex_ColourConstant = 1 << 15,
        Normal_PxConstant = 1 << 16,
        Normal_PxMap = 1 << 17,
        Specular_PxConstant = 1 << 18,
        Specular_PxMap_Intensity = 1 << 19,
        Bone_4WeightsSkinning = 1 << 20,
        Colour_FullMap = 1 << 21,
        Transform_Local = 1 << 22,
        Transform_Animated = 1 << 23,

        // The model library's (009) names, the same variants of the forward effect.
        VertexColour = Vertex_Colour,
        /// <summary>
        /// Sets two bits, 4 | 32 = 36, so it is not the same as Vertex_TexCoords alone.
        /// </summary>
        Texcoord = Vertex_TexCoords | Colour_FromTexture,
        Normal = Vertex_Normal,
        /// <summary>
        /// Equal to Normal (both 2), so the two names cannot be told apart at runtime and ToString
        /// may print either.
        /// </summary>
        NormalSupplied = Vertex_Normal,
        NormalMapping = Normal_FromNormalMap,
        SpecularMapping = Spec_FromSpecularMap,
        /// <summary>
        /// SolidColour, VertexColour, _PositionColor and BASIC_DEFAULT all equal Vertex_Colour,
        /// value 1.
        /// </summary>
        SolidColour = Vertex_Colour,
        SkinnedAnim = Vertex_Skinned,

        // The model core's (011) names: coloured points, and coloured lines.
        _PositionColor = Vertex_Colour,
        RenderType2 = Vertex_Colour_LineBias,

        // The editor view's (012) names: coloured lines, and a textured skinned model.
        BASIC_DEFAULT = Vertex_Colour,
        /// <summary>
        /// Three bits combined: 8 | 4 | 32 = 44.
        /// </summary>
        SKINNED_DEFAULT_ALPHA_WITHOUT_IMPOSTER_LIGHTING = Vertex_Skinned | Vertex_TexCoords | Colour_FromTexture
    }
}
