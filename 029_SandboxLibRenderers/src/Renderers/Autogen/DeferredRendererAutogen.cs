/*
 * Runs a deferred lighting frame as a three-call cycle driven by Render. The first call clears a
 * colour, normal and depth G-buffer and lets the caller draw geometry into it. The second and
 * third calls let the caller draw point lights into a separate light target, and the end of the
 * third call combines colour, light and depth into OutputRenderTarget. The geometry and light
 * phases store their effect wrapper in activeEffect, and every ShaderGlobal_ member,
 * SetShaderVariant, EachShaderPassApply and GetShaderEffectToDrawWith forward to it. The phases
 * rely on device state left by earlier ones, such as the bound render targets, so they must run in
 * the order Render calls them.
 */
using System;
using System.Collections.Generic;
using SandboxLib.Render;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib.Shapes._3D;
using SandboxLib.Renderers.EffectWrappers;
using SandboxLib.Renderers.EffectWrappers.Autogen;

namespace SandboxLib.Renderers.Renderers.Autogen
{
  public class DeferredRendererAutogen
      : IMessageRenderer,
        IEffectGlobalType
  {
    /// <summary>
    /// Number of renderAction calls Render needs for one frame; the constructor sets 3, for the
    /// geometry draw, the outside-light draw and the inside-light draw.
    /// </summary>
    public int UserStagesCount { get; private set; }
    /// <summary>
    /// Index of the next stage to prepare; 0 means the next Render call starts a new frame by
    /// running RenderStage0.
    /// </summary>
    protected int currentStageIndex = 0;
    protected int totalStageCount = 9;
    protected int currentUserStage = 0;
    /// <summary>
    /// Null until the first Render call runs RenderPhase, so the forwarding members throw
    /// NullReferenceException if used before then.
    /// </summary>
    public IEffectWrapper activeEffect { get; protected set; }
    /// <summary>
    /// Set by the light phases to choose which handler SendDataForCurrentStage calls; null until
    /// DrawPointLightsPhase runs.
    /// </summary>
    protected string currentDataStageTag = null;
    /// <summary>
    /// Handlers keyed by stage tag; nothing in this class adds entries, so a handler must be
    /// registered under the current tag before data is sent.
    /// </summary>
    protected Dictionary<string, DataStageEventHandler> DataStages = new Dictionary<string, DataStageEventHandler>();

    public GraphicsDevice Device { get; set; }


    public DeferredRendererAutogen(GraphicsDevice device)
    {
      UserStagesCount = 3;
      Device = device;
      // Corners (-1,-1) and (1,1); drawn by the clear and combine passes to cover the bound
      // targets.
      fullscreenQuad = new VertexPositionTextureQuad(Vector2.One * -1, Vector2.One);
      this.OutputRenderTarget = null;
      // All four targets are sized once from the viewport here, and a later viewport change leaves
      // them at the old size. Only the colour target has a depth-stencil buffer, which is the one
      // used while the three G-buffer targets are bound together.
      this.colourRT = new RenderTarget2D(Device, Device.Viewport.Width, Device.Viewport.Height, false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8);
      this.normalRT = new RenderTarget2D(Device, Device.Viewport.Width, Device.Viewport.Height, false, SurfaceFormat.Color, DepthFormat.None);
      // A single-channel float format, so depth keeps float precision instead of being squeezed
      // into 8-bit colour channels.
      this.depthRT = new RenderTarget2D(Device, Device.Viewport.Width, Device.Viewport.Height, false, SurfaceFormat.Single, DepthFormat.None);
      this.lightRT = new RenderTarget2D(Device, Device.Viewport.Width, Device.Viewport.Height, false, SurfaceFormat.Color, DepthFormat.None);
      ClearGBufferEffectShader = new ClearGBufferEffectShader();
      RenderGBufferEffectShader = new RenderGBufferEffectShader();
      PointLightPassEffectShader = new PointLightPassEffectShader();
      CombineEffectShader = new CombineEffectShader();
    }



    /// <summary>
    /// Selects the TwoColourmaps combine technique and wins over Variant_OutputDepthBufferOnCombine
    /// when both are set.
    /// </summary>
    public bool Variant_TwoColourmapsCombine
    {
      get;
      set;
    }
    /// <summary>
    /// Turns on depth testing and writing in the combine pass and, unless the two-colourmap variant
    /// is set, picks the AlsoOutputDepthToRT2 technique.
    /// </summary>
    public bool Variant_OutputDepthBufferOnCombine
    {
      get;
      set;
    }


    public Vector3 CameraWorldPosition;
    public VertexPositionTextureQuad fullscreenQuad;
    public RenderTarget2D OutputRenderTarget;
    public readonly RenderTarget2D colourRT;
    public readonly RenderTarget2D normalRT;
    public readonly RenderTarget2D depthRT;
    public readonly RenderTarget2D lightRT;
    public readonly ClearGBufferEffectShader ClearGBufferEffectShader;
    public readonly RenderGBufferEffectShader RenderGBufferEffectShader;
    public readonly PointLightPassEffectShader PointLightPassEffectShader;
    public readonly CombineEffectShader CombineEffectShader;

    public void SetupPhase()
    {
      // Runs at the start of every frame, so any value a caller put on these two parameters
      // between frames is overwritten.
      RenderGBufferEffectShader.SpecIntensity = 0.02f;
      RenderGBufferEffectShader.SpecPower = 0.01f;
    }
    public void ClearPhase()
    {
      // One fullscreen draw of the clear effect writes all three targets at once. They stay bound
      // through RenderPhase, so the caller's geometry lands in them.
      Device.SetRenderTargets(colourRT, normalRT, depthRT);
      Device.BlendState = BlendState.Opaque;
      // No depth test or write, so the quad covers every pixel whatever the depth buffer holds.
      Device.DepthStencilState = DepthStencilState.None;
      Device.RasterizerState = RasterizerState.CullCounterClockwise;

      ClearGBufferEffectShader.Effect.CurrentTechnique = ClearGBufferEffectShader.Effect.Techniques["Standard"];
      ClearGBufferEffectShader.Apply();
      fullscreenQuad.Render();
    }
    public void RenderPhase()
    {
      Device.BlendState = BlendState.Opaque;
      Device.DepthStencilState = DepthStencilState.Default;
      Device.RasterizerState = RasterizerState.CullCounterClockwise;

      // Only picks the technique and makes the wrapper active. The caller applies its passes
      // through EachShaderPassApply, and output goes to the targets ClearPhase left bound.
      RenderGBufferEffectShader.Effect.CurrentTechnique = RenderGBufferEffectShader.Effect.Techniques["Standard"];
      activeEffect = RenderGBufferEffectShader;
    }
    public void DrawPointLightsPhase()
    {
      // The G-buffer targets stop being outputs here, before they are bound as textures below for
      // sampling.
      Device.SetRenderTarget(this.lightRT);
      Device.Clear(Color.Transparent);
      // Blending lets each light add to what earlier lights wrote into the cleared transparent
      // target instead of replacing it.
      Device.BlendState = BlendState.AlphaBlend;
      Device.DepthStencilState = DepthStencilState.None;
      // Culls clockwise faces, the opposite winding to the geometry pass, so the other face set of
      // each light mesh is rasterised.
      Device.RasterizerState = RasterizerState.CullClockwise;

      PointLightPassEffectShader.Effect.CurrentTechnique = PointLightPassEffectShader.Effect.Techniques["Standard"];
      PointLightPassEffectShader.Colourmap = colourRT;
      PointLightPassEffectShader.Normalmap = normalRT;
      PointLightPassEffectShader.Depthmap = depthRT;
      // Transparent converts to (0,0,0,0).
      PointLightPassEffectShader.Specular = Color.Transparent.ToVector4();
      activeEffect = PointLightPassEffectShader;
      currentDataStageTag = "PointLightsOutsideCamera";
    }
    public void DrawPointLightsInsidePhase()
    {
      // Keeps the light target, states and G-buffer inputs from DrawPointLightsPhase and only
      // resets the technique and switches the data tag, so it relies on that phase having run
      // first.
      PointLightPassEffectShader.Effect.CurrentTechnique = PointLightPassEffectShader.Effect.Techniques["Standard"];
      currentDataStageTag = "PointLightsInsideCamera";
    }
    public void CombinePhase()
    {
      // A null OutputRenderTarget makes SetRenderTarget draw to the back buffer.
      Device.SetRenderTarget(this.OutputRenderTarget);
      Device.Clear(Color.Transparent);
      if (Variant_OutputDepthBufferOnCombine) {
        Device.BlendState = BlendState.Opaque;
        Device.DepthStencilState = DepthStencilState.Default;
        Device.RasterizerState = RasterizerState.CullCounterClockwise;
      } else {
        Device.BlendState = BlendState.Opaque;
        Device.DepthStencilState = DepthStencilState.None;
        Device.RasterizerState = RasterizerState.CullCounterClockwise;
      }
      // With both variants true, TwoColourmaps is chosen while the depth-writing states set above
      // still apply. With only the depth variant set, AlsoOutputDepthToRT2 is chosen; otherwise
      // Standard.
      if (Variant_TwoColourmapsCombine) {
        CombineEffectShader.Effect.CurrentTechnique = CombineEffectShader.Effect.Techniques["TwoColourmaps"];
      } else if (Variant_OutputDepthBufferOnCombine) {
        CombineEffectShader.Effect.CurrentTechnique = CombineEffectShader.Effect.Techniques["AlsoOutputDepthToRT2"];
      } else {
        CombineEffectShader.Effect.CurrentTechnique = CombineEffectShader.Effect.Techniques["Standard"];
      }
      CombineEffectShader.Colourmap = colourRT;
      CombineEffectShader.Lightmap = lightRT;
      CombineEffectShader.Depthmap = depthRT;
      // Unlike the other phases, this one applies and draws inside Render, so the final image
      // exists when Render returns true; activeEffect still points at the light wrapper.
      CombineEffectShader.Apply();
      fullscreenQuad.Render();
    }

    /// <summary>
    /// Each call runs the caller's draw once, then prepares the next stage. Trace: call 1 runs
    /// RenderStage0, draws geometry, moves to index 1, sets up lights and returns false; call 2
    /// draws outside lights, moves to 2, switches to inside lights and returns false; call 3 draws
    /// inside lights, moves to 3, runs the combine pass, resets both counters and returns true.
    /// </summary>
    public bool Render(int userStage, Action<IMessageRenderer> renderAction)
    {
      if (currentStageIndex == 0) {
        RenderStage0();
      }
      renderAction(this);
      currentStageIndex++;
      currentUserStage++;
      if (currentStageIndex < totalStageCount) {
        switch (currentStageIndex) {
          case 1: RenderStage1(); return false;
          case 2: RenderStage2(); return false;
          // Breaks instead of returning, so control falls through to the reset below and the frame
          // ends after the combine.
          case 3: RenderStage3(); break;
          default: throw new Exception();
        }
      }
      currentStageIndex = 0;
      currentUserStage = 0;
      return true;
    }
    
    public void RenderStage0()
    {
      SetupPhase();
      ClearPhase();
      RenderPhase();
    }
    
    public void RenderStage1()
    {
      DrawPointLightsPhase();
    }
    
    public void RenderStage2()
    {
      DrawPointLightsInsidePhase();
    }
    
    public void RenderStage3()
    {
      CombinePhase();
    }
    
    /// <summary>
    /// Saves the three device states, replaces only those passed as non-null, runs renderAction and
    /// then puts the saved states back. The restore is not in a finally block, so an exception from
    /// renderAction leaves the replaced states on the device.
    /// </summary>
    public void WithStates(BlendState blend, DepthStencilState depth, RasterizerState raster, Action renderAction)
    {
      var BlendStateBefore = Device.BlendState;
      var DepthStencilStateBefore = Device.DepthStencilState;
      var RasterizerStateBefore = Device.RasterizerState;
      if (blend != null) {
        Device.BlendState = blend;
      }
      if (depth != null) {
        Device.DepthStencilState = depth;
      }
      if (raster != null) {
        Device.RasterizerState = raster;
      }
      renderAction();
      Device.BlendState = BlendStateBefore;
      Device.DepthStencilState = DepthStencilStateBefore;
      Device.RasterizerState = RasterizerStateBefore;
    }

    public void SendDataForCurrentStage(object value)
    {
      // Throws ArgumentNullException while the tag is still null, before the first light phase,
      // and KeyNotFoundException if no handler is registered under the tag.
      DataStages[currentDataStageTag](value);
    }

    public void SetShaderVariant(ShaderVariants variantsFlags)
    {
      // Goes to the active wrapper, so the variant applies to whichever pass the current stage
      // selected.
      activeEffect.SetShaderVariant(variantsFlags);
    }

    /// <summary>
    /// Applies each pass of the active technique in order and calls renderAction after each one, so
    /// a technique with two passes draws the caller's geometry twice.
    /// </summary>
    public void EachShaderPassApply(Action renderAction)
    {
      for (int j = 0; j < activeEffect.Effect.CurrentTechnique.Passes.Count; j++) {
        activeEffect.Effect.CurrentTechnique.Passes[j].Apply();
        renderAction();
      }
    }

    public virtual Microsoft.Xna.Framework.Graphics.Effect GetShaderEffectToDrawWith()
    {
      // The returned effect changes as Render moves from the geometry stage to the light stages.
      return activeEffect.Effect;
    }
        

    /// <summary>
    /// Each ShaderGlobal_ member forwards to activeEffect cast to IEffectGlobalType. A wrapper that
    /// doesn't implement that interface makes the cast throw InvalidCastException.
    /// </summary>
    public virtual Matrix ShaderGlobal_World
    {
      get { return ((IEffectGlobalType)this.activeEffect).ShaderGlobal_World; }
      set { ((IEffectGlobalType)this.activeEffect).ShaderGlobal_World = value; }
    }
    /// <summary>
    /// The matrix travels by reference down to the wrapper, so no copy of the struct is made at
    /// this level.
    /// </summary>
    public virtual void Set_ShaderGlobal_World(ref Matrix value)
    {
      ((IEffectGlobalType)this.activeEffect).Set_ShaderGlobal_World(ref value);
    }



    public virtual Matrix ShaderGlobal_View
    {
      get { return ((IEffectGlobalType)this.activeEffect).ShaderGlobal_View; }
      set { ((IEffectGlobalType)this.activeEffect).ShaderGlobal_View = value; }
    }
    public virtual void Set_ShaderGlobal_View(ref Matrix value)
    {
      ((IEffectGlobalType)this.activeEffect).Set_ShaderGlobal_View(ref value);
    }



    public virtual Matrix ShaderGlobal_Projection
    {
      get { return ((IEffectGlobalType)this.activeEffect).ShaderGlobal_Projection; }
      set { ((IEffectGlobalType)this.activeEffect).ShaderGlobal_Projection = value; }
    }
    public virtual void Set_ShaderGlobal_Projection(ref Matrix value)
    {
      ((IEffectGlobalType)this.activeEffect).Set_ShaderGlobal_Projection(ref value);
    }



    public virtual Matrix ShaderGlobal_InverseTransposeWorld
    {
      get { return ((IEffectGlobalType)this.activeEffect).ShaderGlobal_InverseTransposeWorld; }
      set { ((IEffectGlobalType)this.activeEffect).ShaderGlobal_InverseTransposeWorld = value; }
    }
    public virtual void Set_ShaderGlobal_InverseTransposeWorld(ref Matrix value)
    {
      ((IEffectGlobalType)this.activeEffect).Set_ShaderGlobal_InverseTransposeWorld(ref value);
    }



    public virtual Matrix ShaderGlobal_ViewProjection
    {
      get { return ((IEffectGlobalType)this.activeEffect).ShaderGlobal_ViewProjection; }
      set { ((IEffectGlobalType)this.activeEffect).ShaderGlobal_ViewProjection = value; }
    }
    public virtual void Set_ShaderGlobal_ViewProjection(ref Matrix value)
    {
      ((IEffectGlobalType)this.activeEffect).Set_ShaderGlobal_ViewProjection(ref value);
    }



    public virtual Matrix ShaderGlobal_InverseViewProjection
    {
      get { return ((IEffectGlobalType)this.activeEffect).ShaderGlobal_InverseViewProjection; }
      set { ((IEffectGlobalType)this.activeEffect).ShaderGlobal_InverseViewProjection = value; }
    }
    public virtual void Set_ShaderGlobal_InverseViewProjection(ref Matrix value)
    {
      ((IEffectGlobalType)this.activeEffect).Set_ShaderGlobal_InverseViewProjection(ref value);
    }



    /// <summary>
    /// The array reference is handed on as is.
    /// </summary>
    public virtual Matrix[] ShaderGlobal_BonesArray
    {
      get { return ((IEffectGlobalType)this.activeEffect).ShaderGlobal_BonesArray; }
      set { ((IEffectGlobalType)this.activeEffect).ShaderGlobal_BonesArray = value; }
    }
    public virtual void Set_ShaderGlobal_BonesArray(ref Matrix[] value)
    {
      ((IEffectGlobalType)this.activeEffect).Set_ShaderGlobal_BonesArray(ref value);
    }



    public virtual Texture2D ShaderGlobal_Texture
    {
      get { return ((IEffectGlobalType)this.activeEffect).ShaderGlobal_Texture; }
      set { ((IEffectGlobalType)this.activeEffect).ShaderGlobal_Texture = value; }
    }


    

    public virtual Texture2D ShaderGlobal_NormalMap
    {
      get { return ((IEffectGlobalType)this.activeEffect).ShaderGlobal_NormalMap; }
      set { ((IEffectGlobalType)this.activeEffect).ShaderGlobal_NormalMap = value; }
    }


    

    public virtual Texture2D ShaderGlobal_SpecularMap
    {
      get { return ((IEffectGlobalType)this.activeEffect).ShaderGlobal_SpecularMap; }
      set { ((IEffectGlobalType)this.activeEffect).ShaderGlobal_SpecularMap = value; }
    }




    /// <summary>
    /// Reads and writes the active wrapper's value; the CameraWorldPosition field on this class is
    /// separate and this property never touches it.
    /// </summary>
    public virtual Vector3 ShaderGlobal_CameraWorldPosition
    {
      get { return ((IEffectGlobalType)this.activeEffect).ShaderGlobal_CameraWorldPosition; }
      set { ((IEffectGlobalType)this.activeEffect).ShaderGlobal_CameraWorldPosition = value; }
    }

    

    public virtual Vector4 ShaderGlobal_Specular
    {
      get { return ((IEffectGlobalType)this.activeEffect).ShaderGlobal_Specular; }
      set { ((IEffectGlobalType)this.activeEffect).ShaderGlobal_Specular = value; }
    }



    public virtual float ShaderGlobal_SpecularIntensity
    {
      get { return ((IEffectGlobalType)this.activeEffect).ShaderGlobal_SpecularIntensity; }
      set { ((IEffectGlobalType)this.activeEffect).ShaderGlobal_SpecularIntensity = value; }
    }
    

    public virtual float ShaderGlobal_SpecularPower
    {
      get { return ((IEffectGlobalType)this.activeEffect).ShaderGlobal_SpecularPower; }
      set { ((IEffectGlobalType)this.activeEffect).ShaderGlobal_SpecularPower = value; }
    }



    /// <summary>
    /// Like every forwarding member, this reaches only the wrapper active at the time, so a value
    /// set during the geometry stage isn't carried to the light wrapper when the stage changes.
    /// </summary>
    public virtual float ShaderGlobal_Alpha
    {
      get { return ((IEffectGlobalType)this.activeEffect).ShaderGlobal_Alpha; }
      set { ((IEffectGlobalType)this.activeEffect).ShaderGlobal_Alpha = value; }
    }

  }
}
