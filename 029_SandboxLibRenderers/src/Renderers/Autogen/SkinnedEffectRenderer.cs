/*
 * Wraps the stock XNA SkinnedEffect behind the stage-driven renderer interface, with a single
 * stage. A caller hands Render an action. Render first sets opaque blending, default depth and
 * counter-clockwise culling, then runs the action, which draws through EachShaderPassApply or
 * through the effect from GetShaderEffectToDrawWith. Matrices, bones, texture, specular and alpha
 * set through the IEffectGlobalType members go straight into the one SkinnedEffect instance. They
 * stay there across frames until overwritten.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using SandboxLib.Shapes._3D; // VertexPositionTextureQuad
using SandboxLib.Render; // ShaderVariants, IEffectGlobalType, DataStageEventHandler
using SandboxLib.Renderers.EffectWrappers.Autogen; // EffectWrappers (we need some Shader bindings)

namespace SandboxLib.Renderers.Renderers.Autogen
{
    /// <summary>
    /// Every IEffectGlobalType member here acts on SkinnedEffect directly, not on activeEffect.
    /// </summary>
    public class SkinnedEffectRenderer // RenderPipeline
        :
        IMessageRenderer, IEffectGlobalType
    {
        public GraphicsDevice Device { get; set; }
        // # Custom fields
        public Vector3 CameraWorldPosition;
        public RenderTarget2D OutputRenderTarget;
        // #


        // # The effects and supporting stuff

        public readonly SkinnedEffect SkinnedEffect;

        // #

        // # State variables


        public int UserStagesCount { get; private set; }
        public IEffectWrapper activeEffect { get; protected set; }

        // #



        // # Rendering state

        protected int currentStageIndex;
        protected int totalStageCount;
        protected int currentUserStage;
        protected string currentDataStageTag;
        protected Dictionary<string, DataStageEventHandler> DataStages=new Dictionary<string, DataStageEventHandler>();

        public SkinnedEffectRenderer(GraphicsDevice device)
        {
            // Both counts are 1: the whole frame is one stage, so Render finishes it in one call.
            totalStageCount = 1; // Max stages count,some of them may be empty
            UserStagesCount = 1; // Stages count that user can define


            Device = device;
            OutputRenderTarget = null;

            // The effect is created once per renderer with the renderer's device, and per-pixel
            // lighting is preferred over per-vertex lighting.
            SkinnedEffect=new SkinnedEffect(device);
            SkinnedEffect.PreferPerPixelLighting=true;
        
        }

        public void RenderPhase()
        {
            // Opaque blending, depth test and depth write on, and faces wound counter-clockwise
            // culled.
            Device.BlendState = BlendState.Opaque;
            Device.DepthStencilState = DepthStencilState.Default;
            Device.RasterizerState = RasterizerState.CullCounterClockwise;
        }
        
        public void RenderStage0()
        {
            RenderPhase();
        }
        
        /// <summary>
        /// currentStageIndex starts at 0 and is set back to 0 at the end of every call, so each
        /// call reapplies the stage 0 states before the user action. It returns true, telling the
        /// caller the frame is complete after one call.
        /// </summary>
        public bool Render(int userStage, Action<IMessageRenderer> renderAction)
        {
            if (currentStageIndex == 0)
                RenderStage0(); // First stage go automatically

            renderAction(this); // Call a user action for this stage

            currentStageIndex = 0;
            currentUserStage = 0;
            return true;
        }

        // Send stage supporting data
        public void SendDataForCurrentStage(Object value)
        {
            // Looks up the handler stored under currentDataStageTag and passes the value on. A tag
            // with no handler throws KeyNotFoundException, and a null tag throws
            // ArgumentNullException.
            DataStages[currentDataStageTag](value);
        }



        /// <summary>
        /// Overrides render states around one draw action; a null argument leaves that device state
        /// as it is. The three previous states are captured before any change and written back
        /// afterwards, so the stage's own states still hold for later draws.
        /// </summary>
        public void WithStates(BlendState blend, DepthStencilState depth, RasterizerState raster, Action renderAction)
        {
            // Remember previous state
            var prevblend = Device.BlendState;
            var prevdepth = Device.DepthStencilState;
            var prevraster = Device.RasterizerState;

            // Set new state
            if (blend != null)
                Device.BlendState = blend;

            if (depth != null)
                Device.DepthStencilState = depth;

            if (raster != null)
                Device.RasterizerState = raster;

            // Rendering in place
            renderAction();

            // Restore render states
            Device.BlendState = prevblend;
            Device.DepthStencilState = prevdepth;
            Device.RasterizerState = prevraster;
        }


        // Hooking for shader effects:

        public void SetShaderVariant(ShaderVariants variantsFlags)
        {
        }

        /// <summary>
        /// Applies each pass of the current technique in order and runs the action after each one,
        /// so the geometry is drawn once per pass; with two passes the action runs twice.
        /// </summary>
        public void EachShaderPassApply(Action renderAction)
        {
            for (int i = 0; i < SkinnedEffect.CurrentTechnique.Passes.Count; i++)
            {
                SkinnedEffect.CurrentTechnique.Passes[i].Apply();
                renderAction();
            }
        }

        /// <summary>
        /// Callers drawing with the effect themselves get the same SkinnedEffect instance that the
        /// global setters write to.
        /// </summary>
        public Effect GetShaderEffectToDrawWith()
        {
            return SkinnedEffect;
        }

        // Shader global variables:

        #region IEffectGlobalType Members

        public virtual Matrix ShaderGlobal_World { get { return SkinnedEffect.World; } set { SkinnedEffect.World = value; } }
        /// <summary>
        /// The ref overloads copy the matrix into the effect, just like the property setters.
        /// </summary>
        public virtual void Set_ShaderGlobal_World(ref Matrix value) { SkinnedEffect.World = value; }

        public virtual Matrix ShaderGlobal_View { get { return SkinnedEffect.View; } set { SkinnedEffect.View = value; } }
        public virtual void Set_ShaderGlobal_View(ref Matrix value) { SkinnedEffect.View = value; }

        public virtual Matrix ShaderGlobal_Projection { get { return SkinnedEffect.Projection; } set { SkinnedEffect.Projection = value; } }
        public virtual void Set_ShaderGlobal_Projection(ref Matrix value) { SkinnedEffect.Projection = value; }

        /// <summary>
        /// These globals have no SkinnedEffect counterpart: getting or setting them throws, so
        /// shared drawing code must not touch them on this renderer.
        /// </summary>
        public virtual Matrix ShaderGlobal_InverseTransposeWorld { get { throw new Exception(); } set { throw new Exception(); } }
        public virtual void Set_ShaderGlobal_InverseTransposeWorld(ref Matrix value) { throw new Exception(); }

        public virtual Matrix ShaderGlobal_ViewProjection { get { throw new Exception(); } set { throw new Exception(); } }
        public virtual void Set_ShaderGlobal_ViewProjection(ref Matrix value) { throw new Exception(); }

        public virtual Matrix ShaderGlobal_InverseViewProjection { get { throw new Exception(); } set { throw new Exception(); } }
        public virtual void Set_ShaderGlobal_InverseViewProjection(ref Matrix value) { throw new Exception(); }

        /// <summary>
        /// The getter asks the effect for 72 bone matrices. The setter passes the array straight to
        /// SetBoneTransforms, which rejects arrays longer than the effect supports.
        /// </summary>
        public virtual Matrix[] ShaderGlobal_BonesArray { get { return SkinnedEffect.GetBoneTransforms(72); } set { SkinnedEffect.SetBoneTransforms(value); } }
        public virtual void Set_ShaderGlobal_BonesArray(ref Matrix[] value) { SkinnedEffect.SetBoneTransforms(value); }

        public virtual Texture2D ShaderGlobal_Texture { get { return SkinnedEffect.Texture; } set { SkinnedEffect.Texture = value; } }

        /// <summary>
        /// Like the matrix globals above, the normal map, specular map and camera position throw on
        /// any access.
        /// </summary>
        public virtual Texture2D ShaderGlobal_NormalMap { get { throw new Exception(); } set { throw new Exception(); } }

        public virtual Texture2D ShaderGlobal_SpecularMap { get { throw new Exception(); } set { throw new Exception(); } }

        public virtual Vector3 ShaderGlobal_CameraWorldPosition { get { throw new Exception(); } set { throw new Exception(); } }

        /// <summary>
        /// SkinnedEffect keeps specular colour as RGB only: the setter drops W and the getter
        /// reports W as 1, e.g. setting (0.5, 0.4, 0.3, 0.2) reads back as (0.5, 0.4, 0.3, 1).
        /// </summary>
        public virtual Vector4 ShaderGlobal_Specular { get { return new Vector4(SkinnedEffect.SpecularColor,1.0f); } set { SkinnedEffect.SpecularColor=new Vector3(value.X,value.Y,value.Z); } }

        public virtual float ShaderGlobal_SpecularIntensity { get { return SkinnedEffect.SpecularPower; } set { SkinnedEffect.SpecularPower = value; } }

        public virtual float ShaderGlobal_SpecularPower { get { return SkinnedEffect.SpecularPower; } set { SkinnedEffect.SpecularPower = value; } }

        /// <summary>
        /// Alpha below 1 only blends if the draw runs under a blending state, for example one
        /// passed to WithStates, since RenderPhase sets BlendState.Opaque.
        /// </summary>
        public virtual float ShaderGlobal_Alpha { get { return SkinnedEffect.Alpha; } set { SkinnedEffect.Alpha = value; } }
        #endregion

    }
}
