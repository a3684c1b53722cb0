/*
 * Runs forward rendering as a one-call cycle. Each Render call makes the forward effect wrapper
 * active with opaque, depth-tested, counter-clockwise-culled states, lets the caller draw and
 * reports the frame finished. No render target is set, so output goes to whatever target is bound
 * on the device. The ShaderGlobal_ members, SetShaderVariant, EachShaderPassApply and
 * GetShaderEffectToDrawWith all forward to the active wrapper, so callers use the same members as
 * with DeferredRendererAutogen.
 */
using System;
using System.Collections.Generic;
using SandboxLib.Render;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib.Renderers.EffectWrappers.Autogen;

namespace SandboxLib.Renderers.Renderers.Autogen
{
  public class ForwardRendererAutogen
      : IMessageRenderer,
        IEffectGlobalType
  {
    /// <summary>
    /// One renderAction call makes a whole frame.
    /// </summary>
    public int UserStagesCount { get; private set; }
    protected int currentStageIndex = 0;
    /// <summary>
    /// Together with the test in Render, this value makes every call finish the frame.
    /// </summary>
    protected int totalStageCount = 2;
    protected int currentUserStage = 0;
    /// <summary>
    /// Null until the first Render call runs RenderPhase, so the forwarding members throw
    /// NullReferenceException if used before then.
    /// </summary>
    public IEffectWrapper activeEffect { get; protected set; }
    /// <summary>
    /// Nothing in this class sets the tag, so it stays null unless a subclass assigns it.
    /// </summary>
    protected string currentDataStageTag = null;
    /// <summary>
    /// Stays empty unless a subclass adds handlers.
    /// </summary>
    protected Dictionary<string, DataStageEventHandler> DataStages = new Dictionary<string, DataStageEventHandler>();

    public GraphicsDevice Device { get; set; }


    public ForwardRendererAutogen(GraphicsDevice device)
    {
      UserStagesCount = 1;
      Device = device;
      ForwardEffectShader = new ForwardEffectShader();
    }

    public readonly ForwardEffectShader ForwardEffectShader;

    public void RenderPhase()
    {
      Device.BlendState = BlendState.Opaque;
      Device.DepthStencilState = DepthStencilState.Default;
      Device.RasterizerState = RasterizerState.CullCounterClockwise;

      // Only picks the technique and makes the wrapper active without applying a pass; the caller
      // applies passes through EachShaderPassApply.
      ForwardEffectShader.Effect.CurrentTechnique = ForwardEffectShader.Effect.Techniques["Standard"];
      activeEffect = ForwardEffectShader;
    }

    public bool Render(int userStage, Action<IMessageRenderer> renderAction)
    {
      // The counter is 0 at the start of every call, so RenderStage0 always runs before the caller
      // draws.
      if (currentStageIndex == 0) {
        RenderStage0();
      }
      renderAction(this);
      currentStageIndex++;
      currentUserStage++;
      // After the increment the test is 1 < 1, which is false, so each call takes the else branch,
      // resets both counters and returns true.
      if (currentStageIndex < totalStageCount - 1) {
        switch (currentStageIndex) {
          default: throw new Exception();
        }
      } else {
        currentStageIndex = 0;
        currentUserStage = 0;
        return true;
      }
    }
    
    public void RenderStage0()
    {
      RenderPhase();
    }
    
    /// <summary>
    /// Saves the three device states, replaces only those passed as non-null, runs renderAction and
    /// restores the saved states. The restore is not in a finally block, so an exception from
    /// renderAction leaves the replaced states in place.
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
      // While the tag is null, the dictionary lookup throws ArgumentNullException; with a tag but
      // no handler under it, it throws KeyNotFoundException.
      DataStages[currentDataStageTag](value);
    }

    public void SetShaderVariant(ShaderVariants variantsFlags)
    {
      // Goes to the forward wrapper, which is the only one this class makes active.
      activeEffect.SetShaderVariant(variantsFlags);
    }

    public void EachShaderPassApply(Action renderAction)
    {
      // Applies each pass of the active technique in order and calls renderAction after each, so a
      // two-pass technique draws the caller's geometry twice.
      for (int j = 0; j < activeEffect.Effect.CurrentTechnique.Passes.Count; j++) {
        activeEffect.Effect.CurrentTechnique.Passes[j].Apply();
        renderAction();
      }
    }

    public virtual Microsoft.Xna.Framework.Graphics.Effect GetShaderEffectToDrawWith()
    {
      return activeEffect.Effect;
    }
        

    /// <summary>
    /// Each ShaderGlobal_ member forwards to activeEffect cast to IEffectGlobalType; a wrapper that
    /// doesn't implement that interface makes the cast throw InvalidCastException.
    /// </summary>
    public virtual Matrix ShaderGlobal_World
    {
      get { return ((IEffectGlobalType)this.activeEffect).ShaderGlobal_World; }
      set { ((IEffectGlobalType)this.activeEffect).ShaderGlobal_World = value; }
    }
    /// <summary>
    /// The matrix travels by reference to the wrapper, so no copy of the struct is made at this
    /// level.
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
    /// Values go straight to the forward wrapper, which stays active from the first Render call on.
    /// </summary>
    public virtual float ShaderGlobal_Alpha
    {
      get { return ((IEffectGlobalType)this.activeEffect).ShaderGlobal_Alpha; }
      set { ((IEffectGlobalType)this.activeEffect).ShaderGlobal_Alpha = value; }
    }

  }
}
