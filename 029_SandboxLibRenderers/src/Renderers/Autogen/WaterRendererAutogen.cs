/*
 * Drives a five-stage frame that draws opaque geometry, a point-light stencil, translucent walls
 * and water into several viewport-sized render targets, then copies the result out. The caller
 * calls Render repeatedly. Each call lets the user action draw into the stage prepared earlier,
 * then advances and prepares the next stage. Render returns true only on the fourth call, after
 * colourRT2 has been copied to OutputRenderTarget. Each phase switches activeEffect, and all
 * IEffectGlobalType members forward to it, so values the action sets reach whichever shader
 * wrapper the current stage selected.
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
    /// currentStageIndex persists between Render calls, so one instance must not be driven by two
    /// interleaved frames.
    /// </summary>
    public class WaterRendererAutogen // RenderPipeline
        :
        IMessageRenderer, IEffectGlobalType
    {
        public GraphicsDevice Device { get; set; }
        // # Custom fields
        public Vector3 CameraWorldPosition;
        /// <summary>
        /// Corners (-1,-1) and (1,1) span all of clip space, so rendering the quad covers every
        /// pixel of the bound targets; the clear and copy phases use it.
        /// </summary>
        public VertexPositionTextureQuad fullscreenQuad;
        public RenderTarget2D OutputRenderTarget;
        // #

        // # The render targets

        public readonly RenderTarget2D previousRT;
        /// <summary>
        /// colourRT and colourRT2 carry a Depth24Stencil8 buffer while the other gbuffer targets
        /// have none, and each is bound first in its multiple-target set, which is where the device
        /// takes the depth buffer from.
        /// </summary>
        public readonly RenderTarget2D colourRT;
        public readonly RenderTarget2D normalRT;
        /// <summary>
        /// SurfaceFormat.Single stores one 32-bit float per pixel.
        /// </summary>
        public readonly RenderTarget2D depthRT;
        public readonly RenderTarget2D lightStencilRT;
        public readonly RenderTarget2D colourRT2;

        // #


        // # The effects and supporting stuff

        public readonly ClearGBufferEffectShader ClearGBufferEffectShader;
        public readonly RenderGBufferEffectShader RenderGBufferEffectShader;
        public readonly PointLightPassEffectShader PointLightPassEffectShader;
        public readonly CopyRenderTargetEffectShader CopyRenderTargetEffectShader;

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
        /// <summary>
        /// Handlers keyed by stage tag; SendDataForCurrentStage uses the tag set by the latest
        /// phase, and only stage 1 sets one in this class.
        /// </summary>
        protected Dictionary<string, DataStageEventHandler> DataStages=new Dictionary<string, DataStageEventHandler>();

        /// <summary>
        /// All render targets are sized from Device.Viewport at construction and do not follow
        /// later viewport changes, so construct after the viewport has its final size.
        /// </summary>
        public WaterRendererAutogen(GraphicsDevice device)
        {
            // Render's switch handles indices 1 to 4 and throws for any other index below 13, so a
            // frame takes four calls, matching UserStagesCount.
            totalStageCount = 13; // Max stages count,some of them may be empty
            UserStagesCount = 4; // Stages count that user can define


            Device = device;
            fullscreenQuad=new VertexPositionTextureQuad(Vector2.One*-1, Vector2.One);
            // A null output makes the final copy target the back buffer, since
            // SetRenderTarget(null) selects it.
            OutputRenderTarget = null;

            // RT setup
            previousRT = new RenderTarget2D(Device, Device.Viewport.Width, Device.Viewport.Height, false,
                                            SurfaceFormat.Color, DepthFormat.Depth24Stencil8,
                                            0, RenderTargetUsage.PreserveContents);
            // Only previousRT, created just above, uses PreserveContents, so its pixels survive
            // being rebound. The others use DiscardContents, so their contents are undefined each
            // time they are set as targets again.
            colourRT = new RenderTarget2D(Device, Device.Viewport.Width, Device.Viewport.Height, false,
                                          SurfaceFormat.Color, DepthFormat.Depth24Stencil8, 0, RenderTargetUsage.DiscardContents);
            normalRT = new RenderTarget2D(Device, Device.Viewport.Width, Device.Viewport.Height, false,
                                          SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.DiscardContents);
            depthRT = new RenderTarget2D(Device, Device.Viewport.Width, Device.Viewport.Height, false,
                                         SurfaceFormat.Single, DepthFormat.None, 0, RenderTargetUsage.DiscardContents);
            lightStencilRT = new RenderTarget2D(Device, Device.Viewport.Width, Device.Viewport.Height, false,
                                               SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.DiscardContents);
            colourRT2 = new RenderTarget2D(Device, Device.Viewport.Width, Device.Viewport.Height, false,
                                          SurfaceFormat.Color, DepthFormat.Depth24Stencil8, 0, RenderTargetUsage.DiscardContents);


            // The wrappers are built without the device; each phase selects the technique and
            // parameters on them before drawing.
            ClearGBufferEffectShader = new ClearGBufferEffectShader();
            RenderGBufferEffectShader = new RenderGBufferEffectShader();
            PointLightPassEffectShader = new PointLightPassEffectShader();
            CopyRenderTargetEffectShader = new CopyRenderTargetEffectShader();
        
        }

        public void SetupPhase()
        {
            // Per material config of render
            RenderGBufferEffectShader.SpecIntensity = 0.02f;
            // Runs at the start of every frame, so these fixed specular settings overwrite
            // anything a caller set on the gbuffer shader in between.
            RenderGBufferEffectShader.SpecPower = 0.01f;
        }


        /// <summary>
        /// Binds colour, normal and depth as three simultaneous targets, then clears them by
        /// drawing the full-screen quad with the clear shader instead of calling Device.Clear.
        /// </summary>
        public void ClearPhase()
        {
            Device.SetRenderTargets(colourRT, normalRT, depthRT);
            Device.BlendState = BlendState.Opaque;
            // Depth testing is off so the clearing quad is never rejected.
            Device.DepthStencilState = DepthStencilState.None;
            Device.RasterizerState = RasterizerState.CullCounterClockwise;

            ClearGBufferEffectShader.Apply();
            fullscreenQuad.Render();
        }

        /// <summary>
        /// Only sets state and selects the "Standard" technique; the user action of the first
        /// Render call then draws opaque geometry into the targets ClearPhase left bound.
        /// </summary>
        public void OpaqueRenderPhase()
        {
            Device.BlendState = BlendState.Opaque;
            Device.DepthStencilState = DepthStencilState.Default;
            Device.RasterizerState = RasterizerState.CullCounterClockwise;

            RenderGBufferEffectShader.Effect.CurrentTechnique = RenderGBufferEffectShader.Effect.Techniques["Standard"];
            activeEffect = RenderGBufferEffectShader;
        }

        public void CreatePointLightsStencilPhase()
        {
            // Binding a single target unbinds the gbuffer set, so normalRT and depthRT can be
            // sampled in this stage.
            Device.SetRenderTarget(lightStencilRT);

            // Starts from transparent so alpha blending accumulates only the light shapes the
            // action draws.
            Device.Clear(Color.Transparent);

            Device.BlendState = BlendState.AlphaBlend;
            Device.DepthStencilState = DepthStencilState.None;
            // Culling clockwise instead of counter-clockwise keeps the faces every other phase
            // discards.
            Device.RasterizerState = RasterizerState.CullClockwise;

            PointLightPassEffectShader.Effect.CurrentTechnique = PointLightPassEffectShader.Effect.Techniques["StencilOnly"];

            // Colour is taken from previousRT, while normal and depth come from the targets
            // written in stage 0.
            PointLightPassEffectShader.Colourmap = previousRT;
            PointLightPassEffectShader.Normalmap = normalRT;
            PointLightPassEffectShader.Depthmap = depthRT;
            PointLightPassEffectShader.Specular = Color.Transparent.ToVector4();
            
            activeEffect = PointLightPassEffectShader;
            // SendDataForCurrentStage now calls the handler registered under this tag. Later
            // stages do not change the tag, so it keeps this value.
            currentDataStageTag = "CreatePointLightsStencilPhase";


        }

        /// <summary>
        /// Rebinding a multiple-target set with colourRT2 first also unbinds lightStencilRT, so the
        /// alpha phases can sample it.
        /// </summary>
        public void ClearPhase2()
        {
            // normalRT and depthRT are cleared again here, so stage 0's normals and depth are
            // overwritten from this point.
            Device.SetRenderTargets(colourRT2, normalRT, depthRT);
            Device.BlendState = BlendState.Opaque;
            Device.DepthStencilState = DepthStencilState.None;
            Device.RasterizerState = RasterizerState.CullCounterClockwise;

            ClearGBufferEffectShader.Apply();
            fullscreenQuad.Render();
        }

        public void CopyPrevRenderTargetPhase()
        {
            Device.BlendState = BlendState.Opaque;
            Device.DepthStencilState = DepthStencilState.None;
            Device.RasterizerState = RasterizerState.CullCounterClockwise;

            // Draws previousRT over the freshly cleared set as the base image that the translucent
            // passes blend onto.
            CopyRenderTargetEffectShader.Colourmap = previousRT;
            CopyRenderTargetEffectShader.Apply();
            fullscreenQuad.Render();
        }

        public void AlphaWallsRenderPhase()
        {
            Device.BlendState = BlendState.AlphaBlend;
            Device.DepthStencilState = DepthStencilState.Default;
            Device.RasterizerState = RasterizerState.CullCounterClockwise;

            // This technique reads lightStencilRT through Lightmap, so stage 1 must have run
            // earlier in the same frame.
            RenderGBufferEffectShader.Effect.CurrentTechnique = RenderGBufferEffectShader.Effect.Techniques["WithAlphaAndStencil"];

            RenderGBufferEffectShader.Lightmap = lightStencilRT;
            // Walls use alpha 0.75 and water uses 0.45 in stage 3, so water blends more of the
            // image behind it.
            RenderGBufferEffectShader.Alpha = 0.75f;

            activeEffect = RenderGBufferEffectShader;
        }

        public void AlphaWaterRenderPhase()
        {
            Device.BlendState = BlendState.AlphaBlend;
            Device.DepthStencilState = DepthStencilState.Default;
            Device.RasterizerState = RasterizerState.CullCounterClockwise;

            RenderGBufferEffectShader.Effect.CurrentTechnique = RenderGBufferEffectShader.Effect.Techniques["WithAlphaAndStencil"];

            RenderGBufferEffectShader.Lightmap = lightStencilRT;
            RenderGBufferEffectShader.Alpha = 0.45f;

            activeEffect = RenderGBufferEffectShader;
        }

        public void CopyRenderTargetPhase()
        {

            // Ends the frame in OutputRenderTarget, which is the back buffer when it is null.
            Device.SetRenderTarget(OutputRenderTarget);
            Device.Clear(Color.Transparent);
            Device.BlendState = BlendState.Opaque;
            Device.DepthStencilState = DepthStencilState.Default;
            Device.RasterizerState = RasterizerState.CullCounterClockwise;

            // Copies colourRT2, the target the translucent stages drew into.
            CopyRenderTargetEffectShader.Colourmap = colourRT2;
            CopyRenderTargetEffectShader.Apply();
            fullscreenQuad.Render();
        }
        
        /// <summary>
        /// Runs at the start of the first Render call of each frame, before that call's user
        /// action.
        /// </summary>
        public void RenderStage0()
        {
            SetupPhase();
            ClearPhase();
            OpaqueRenderPhase();
        }

        public void RenderStage1()
        {
            CreatePointLightsStencilPhase();
        }

        public void RenderStage2()
        {
            ClearPhase2();
            CopyPrevRenderTargetPhase();
            AlphaWallsRenderPhase();
        }

        public void RenderStage3()
        {
            AlphaWaterRenderPhase();
        }

        public void RenderStage4()
        {
            CopyRenderTargetPhase();
        }
        
        /// <summary>
        /// Trace: call 1 runs stage 0, the action draws opaque geometry, the index becomes 1, stage
        /// 1 is prepared and false is returned. Calls 2 and 3 likewise draw light volumes and walls
        /// and prepare stages 2 and 3. Call 4 draws water, reaches index 4, runs the output copy,
        /// resets both counters and returns true. Callers loop until true.
        /// </summary>
        public bool Render(int userStage, Action<IMessageRenderer> renderAction)
        {
            if (currentStageIndex == 0)
                RenderStage0(); // First stage go automatically

            renderAction(this); // Call a user action for this stage

            // Advancing before the switch means each case prepares the stage that the next call's
            // action will draw into.
            ++currentStageIndex; // Go to the next stage
            ++currentUserStage; // Check for the next call

            if (currentStageIndex < totalStageCount)
                switch (currentStageIndex)
                {
                    case 1:
                        RenderStage1();
                        return false; // There's more stages to render
                    case 2:
                        RenderStage2();
                        return false;
                    case 3:
                        RenderStage3();
                        return false;
                    case 4:
                        RenderStage4();
                        // break falls through to the reset below, so the next call starts a new
                        // frame at stage 0.
                        break;
        
                    default:
                        // Reached only for indices 5 to 12.
                        throw new Exception();
                }

            currentStageIndex = 0;
            currentUserStage = 0;
            return true;
        }

        // Send stage supporting data
        public void SendDataForCurrentStage(Object value)
        {
            // Throws KeyNotFoundException when no handler is registered for the tag, and
            // ArgumentNullException before stage 1 has set a tag.
            DataStages[currentDataStageTag](value);
        }



        /// <summary>
        /// Same state save-and-restore as in the other renderers: null arguments keep the stage's
        /// state, and all three states are put back after the action.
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
            // Forwards to the wrapper chosen by the current stage; activeEffect is null until the
            // first Render call has run a phase.
            activeEffect.SetShaderVariant(variantsFlags);
        }

        public void EachShaderPassApply(Action renderAction)
        {
            // The pass count comes from the technique the current phase selected on activeEffect,
            // so it can differ from stage to stage.
            for (int i = 0; i < activeEffect.Effect.CurrentTechnique.Passes.Count; i++)
            {
                activeEffect.Effect.CurrentTechnique.Passes[i].Apply();
                renderAction();
            }
        }

        public virtual Effect GetShaderEffectToDrawWith()
        {
            // The returned effect changes between Render calls as the stages switch wrappers.
            return activeEffect.Effect;
        }

        // Shader global variables:

        #region IEffectGlobalType Members

        public virtual Matrix ShaderGlobal_World { get { return activeEffect.ShaderGlobal_World; } set { activeEffect.ShaderGlobal_World = value; } }
        /// <summary>
        /// Every shader global forwards to activeEffect, so World set during stage 1 lands on
        /// PointLightPassEffectShader and during stage 2 on RenderGBufferEffectShader. A value set
        /// in one stage is not seen by a wrapper used in another.
        /// </summary>
        public virtual void Set_ShaderGlobal_World(ref Matrix value) { activeEffect.Set_ShaderGlobal_World(ref value); }

        public virtual Matrix ShaderGlobal_View { get { return activeEffect.ShaderGlobal_View; } set { activeEffect.ShaderGlobal_View = value; } }
        public virtual void Set_ShaderGlobal_View(ref Matrix value) { activeEffect.Set_ShaderGlobal_View(ref value); }

        public virtual Matrix ShaderGlobal_Projection { get { return activeEffect.ShaderGlobal_Projection; } set { activeEffect.ShaderGlobal_Projection = value; } }
        public virtual void Set_ShaderGlobal_Projection(ref Matrix value) { activeEffect.Set_ShaderGlobal_Projection(ref value); }

        public virtual Matrix ShaderGlobal_InverseTransposeWorld { get { return activeEffect.ShaderGlobal_InverseTransposeWorld; } set { activeEffect.ShaderGlobal_InverseTransposeWorld = value; } }
        public virtual void Set_ShaderGlobal_InverseTransposeWorld(ref Matrix value) { activeEffect.Set_ShaderGlobal_InverseTransposeWorld(ref value); }

        public virtual Matrix ShaderGlobal_ViewProjection { get { return activeEffect.ShaderGlobal_ViewProjection; } set { activeEffect.ShaderGlobal_ViewProjection = value; } }
        public virtual void Set_ShaderGlobal_ViewProjection(ref Matrix value) { activeEffect.Set_ShaderGlobal_ViewProjection(ref value); }

        public virtual Matrix ShaderGlobal_InverseViewProjection { get { return activeEffect.ShaderGlobal_InverseViewProjection; } set { activeEffect.ShaderGlobal_InverseViewProjection = value; } }
        public virtual void Set_ShaderGlobal_InverseViewProjection(ref Matrix value) { activeEffect.Set_ShaderGlobal_InverseViewProjection(ref value); }

        /// <summary>
        /// The bone array is passed to the active wrapper as is, with no length check here.
        /// </summary>
        public virtual Matrix[] ShaderGlobal_BonesArray { get { return activeEffect.ShaderGlobal_BonesArray; } set { activeEffect.ShaderGlobal_BonesArray = value; } }
        public virtual void Set_ShaderGlobal_BonesArray(ref Matrix[] value) { activeEffect.Set_ShaderGlobal_BonesArray(ref value); }

        public virtual Texture2D ShaderGlobal_Texture { get { return activeEffect.ShaderGlobal_Texture; } set { activeEffect.ShaderGlobal_Texture = value; } }

        public virtual Texture2D ShaderGlobal_NormalMap { get { return activeEffect.ShaderGlobal_NormalMap; } set { activeEffect.ShaderGlobal_NormalMap = value; } }

        public virtual Texture2D ShaderGlobal_SpecularMap { get { return activeEffect.ShaderGlobal_SpecularMap; } set { activeEffect.ShaderGlobal_SpecularMap = value; } }

        public virtual Vector3 ShaderGlobal_CameraWorldPosition { get { return activeEffect.ShaderGlobal_CameraWorldPosition; } set { activeEffect.ShaderGlobal_CameraWorldPosition = value; } }

        /// <summary>
        /// Specular and alpha also go to the active wrapper. Stages 2 and 3 set Alpha themselves
        /// before the action runs, so an alpha set by the action overrides theirs for that stage.
        /// </summary>
        public virtual Vector4 ShaderGlobal_Specular { get { return activeEffect.ShaderGlobal_Specular; } set { activeEffect.ShaderGlobal_Specular = value; } }
        public virtual float ShaderGlobal_SpecularIntensity { get { return activeEffect.ShaderGlobal_SpecularIntensity; } set { activeEffect.ShaderGlobal_SpecularIntensity = value; } }
        public virtual float ShaderGlobal_SpecularPower { get { return activeEffect.ShaderGlobal_SpecularPower; } set { activeEffect.ShaderGlobal_SpecularPower = value; } }
        public virtual float ShaderGlobal_Alpha { get { return activeEffect.ShaderGlobal_Alpha; } set { activeEffect.ShaderGlobal_Alpha = value; } }
        #endregion

    }
}
