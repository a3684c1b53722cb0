/*
 * Builds a UV atlas from an ordered list of layout steps. UVLayoutExecutionStepsContainer collects
 * the steps, and PerformFlattenSteps runs each one against a new UVFlattenedLayout. In that
 * layout, currentOrigin and nextYY act as a cursor that grid-row and nested-layout steps advance.
 * The run then measures the total bounds and scales everything down when needed. CreateTextures is
 * a separate pass over the same steps. BakeTextureInfo maps UV bounds through an inverted texture
 * transform into texture coordinates for a quad.
 */
using System;
using System.Collections.Generic;
using CodeModel._2_0;
using CodeModel.Updater.Diff;
using Math = System.Math;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib;
using SandboxLib.Cache;
using SandboxLib.Foundations;
using SandboxLib.MathSpace;
using SandboxLib.Shapes._3D;
using SandboxLib.Utils;
using Quaternion = Microsoft.Xna.Framework.Quaternion;

namespace CodeModel.Blockly.Models
{
  public class UVLayoutExecutionStepsContainer
  {
    public List<ILayoutStep> Steps = new List<ILayoutStep>();
    /// <summary>
    /// AddFlattenStep always pushes here, even when the step is kept out of Steps.
    /// </summary>
    public Stack<LSCMFlattenMeshStep> currentFlattenStep = new Stack<LSCMFlattenMeshStep>();
    public IUVOperationBlock prevOperation;
    public bool AddFlattenStepOnNextGet;
    /// <summary>
    /// Counts how often each prefix has been handed out by GetFreeMaterialName.
    /// </summary>
    public Dictionary<string, int> UsedMaterialNames = new Dictionary<string, int>();

    public UVLayoutExecutionStepsContainer()
    {
    }

    public LSCMFlattenMeshStep AddFlattenStep(BlocklyBlock block, bool addToSteps = true)
    {
      var step = new LSCMFlattenMeshStep(block);
      currentFlattenStep.Push(step);
      if (addToSteps)
        Steps.Add(step);
      return step;
    }

    public string GetFreeMaterialName(string prefix)
    {
      // The first call with "mat" returns "mat" and records 1; the next returns "mat2", then
      // "mat3".
      int num;

      if (UsedMaterialNames.TryGetValue(prefix, out num))
      {
        num++;
        string newName = prefix + num;
        UsedMaterialNames[prefix] = num;
        return newName;
      }
      else
      {
        UsedMaterialNames.Add(prefix, 1);
        return prefix;
      }
    }

    public UVFlattenedLayout PerformFlattenSteps(IGCFreeOwner owner, bool shrinkIfTooBig = true)
    {
      // No steps means no layout: callers get null, and AddUVLayoutStep treats that as nothing to
      // place.
      if (Steps.Count == 0)
        return null;

      var result = new UVFlattenedLayout(owner, this);

      // Steps run in list order against one shared layout, so each step sees the cursor left by
      // the steps before it.
      for (int i = 0; i < Steps.Count; i++)
      {
        BProject.Instance.DispatchStatus(String.Format("Building UV... {0}/{1}", i + 1, Steps.Count));
        Steps[i].Perform(result);
      }

      result.CalculateTotalBounds();
      if (shrinkIfTooBig)
        result.ShrinkIfTooBig();
      // A null status clears the progress message.
      BProject.Instance.DispatchStatus(null);
      return result;
    }

    public void CreateTextures(UVLayoutBlock uvBlock, bool reuseRenderTarget = true)
    {
      for (int i = 0; i < Steps.Count; i++)
      {
        ILayoutStep step = Steps[i];
        BProject.Instance.DispatchStatus(String.Format("Building UV Textures... {0}/{1}", i + 1, Steps.Count));

        // Steps of other types are skipped in this pass, and i is passed on as the step's index.
        if (step is LSCMFlattenMeshStep)
          (step as LSCMFlattenMeshStep).CreateTextures(uvBlock, i, false, reuseRenderTarget);
        else if (step is AddUVLayoutStep)
          (step as AddUVLayoutStep).CreateTextures(reuseRenderTarget);
      }

      BProject.Instance.DispatchStatus(null);
    }
  }

  //-----------------------------------------------------------------------

  public class UVFlattenedLayout
  {
    public readonly IGCFreeOwner Owner;
    public readonly UVLayoutExecutionStepsContainer Steps;
    public readonly List<LSCMPositionedResult> FlattenedMeshes = new List<LSCMPositionedResult>();
    public Vector2 currentOrigin;
    public float nextYY;
    public Vector2 TextureSizeF;
    public Vector2 totalBoundsMin;
    public Vector2 totalBoundsMax;
    public Texture2D UVModelDiffuseTexture;
    public Texture2D UVModelNormalTexture;
    public Texture2D UVModelSpecularTexture;
    public bool uvTexturesDirty = true;

    public Point TextureSize
    {
      // Rounds each side to the nearest integer, so 511.6 by 300.2 gives 512 by 300.
      get { return new Point((int)Math.Round(TextureSizeF.X), (int)Math.Round(TextureSizeF.Y)); }
    }

    public UVFlattenedLayout(IGCFreeOwner owner, UVLayoutExecutionStepsContainer steps)
    {
      Owner = owner;
      Steps = steps;
    }

    public void CalculateTotalBounds()
    {
      // With no meshes only the size is reset; totalBoundsMin and totalBoundsMax keep their
      // previous values.
      if (FlattenedMeshes.Count == 0)
      {
        TextureSizeF = Vector2.Zero;
        return;
      }

      totalBoundsMin = new Vector2(float.MaxValue);
      totalBoundsMax = new Vector2(float.MinValue);

      foreach (LSCMPositionedResult mesh in FlattenedMeshes)
        foreach (Vector2 pt in mesh.TexCoordPositions)
        {
          totalBoundsMin = Vector2.Min(totalBoundsMin, pt);
          totalBoundsMax = Vector2.Max(totalBoundsMax, pt);
        }

      // The size is the extent of all mesh positions, so the meshes do not need to start at the
      // origin.
      TextureSizeF = (totalBoundsMax - totalBoundsMin).Abs();
    }

    public void ShrinkIfTooBig()
    {
      var ratio = new Vector2(1, 1);
      var totalSize = TextureSizeF;

      bool shrunk = false;

      // Both axes are halved together to keep the aspect ratio. For example, 10000 by 3000 becomes
      // 2500 by 750 with ratio 0.25 after two halvings, and the Y loop then has nothing to do.
      while (totalSize.X > 4096)
      {
        totalSize /= 2;
        ratio /= 2;
        shrunk = true;
      }

      while (totalSize.Y > 4096)
      {
        totalSize /= 2;
        ratio /= 2;
        shrunk = true;
      }

      // Positions, each mesh's uvMaxTexCoordPos and the bounds are all scaled by the same ratio,
      // so they stay consistent with TextureSizeF.
      if (shrunk)
      {
        foreach (LSCMPositionedResult mesh in FlattenedMeshes)
        {
          mesh.uvMaxTexCoordPos *= ratio;

          for (int i = 0; i < mesh.TexCoordPositions.Count; i++)
            mesh.TexCoordPositions[i] *= ratio;
        }

        TextureSizeF = totalSize;
        totalBoundsMin *= ratio;
        totalBoundsMax *= ratio;
      }
    }
  }

  //-----------------------------------------------------------------------

  public class AddGridRowStep : ILayoutStep
  {
    private readonly float dx;
    private readonly float dy;

    public AddGridRowStep(float dx, float dy)
    {
      this.dx = dx;
      this.dy = dy;
    }

    public bool Perform(UVFlattenedLayout flattenResult)
    {
      // X is set outright rather than added, so a new row restarts at dx, and Y starts dy past the
      // extent recorded in nextYY.
      flattenResult.currentOrigin.X = dx;
      flattenResult.currentOrigin.Y = flattenResult.nextYY + dy;

      return true;
    }
  }

  public class AddUVLayoutStep : ILayoutStep
  {
    public readonly UVLayoutBlock addedLayout;
    public readonly UVLayoutExecutionStepsContainer steps;
    public readonly float dx;
    public readonly float dy;

    public AddUVLayoutStep(UVLayoutBlock addedLayout, UVLayoutExecutionStepsContainer steps, float dx, float dy)
    {
      this.addedLayout = addedLayout;
      this.steps = steps;
      this.dx = dx;
      this.dy = dy;
    }

    public bool Perform(UVFlattenedLayout finalFlattenResult)
    {
      // The nested steps are flattened without shrinking and into the outer layout's owner, so
      // their meshes can move into the outer layout.
      var result = steps.PerformFlattenSteps(finalFlattenResult.Owner, false);
      if (result == null)
        return true;

      var extraOffset = new Vector2(dx, dy);

      foreach (LSCMPositionedResult mesh in result.FlattenedMeshes)
      {
        for (int i = 0; i < mesh.TexCoordPositions.Count; i++)
          mesh.TexCoordPositions[i] += finalFlattenResult.currentOrigin + extraOffset;

        mesh.uvMaxTexCoordPos += finalFlattenResult.currentOrigin + extraOffset;
        finalFlattenResult.FlattenedMeshes.Add(mesh);
      }

      // With the cursor at (100, 0), offset (10, 5) and a nested size of 50 by 80, the cursor X
      // moves to 160 and nextYY becomes at least 85.
      var size = result.totalBoundsMax - result.totalBoundsMin;
      finalFlattenResult.currentOrigin.X += size.X + extraOffset.X;
      finalFlattenResult.nextYY = Math.Max(finalFlattenResult.nextYY, finalFlattenResult.currentOrigin.Y + size.Y + extraOffset.Y);
      return true;
    }

    public void CreateTextures(bool reuseRenderTarget = true)
    {
      steps.CreateTextures(addedLayout, reuseRenderTarget);
    }
  }

  //-----------------------------------------------------------------------

  public class TextureTransform : SRTContainer
  {
    public Matrix TexCoordTransform
    {
      // Inverts the SRT matrix, so CreateQuad maps bounds the opposite way to the stored
      // transform.
      get { return Matrix.Invert(Transform.TransformMat); }
    }
  }

  //-----------------------------------------------------------------------

  public class BakeTextureInfo : IDisposable
  {
    public readonly Texture2D DiffuseTexture;
    public readonly Texture2D NormalTexture;
    public readonly Texture2D SpecularTexture;
    public TextureTransform TexTransform;
    public Quad Quad;

    public BakeTextureInfo()
    {
      TexTransform = new TextureTransform();
    }

    /// <summary>
    /// TexTransform is not created here, unlike in the parameterless constructor.
    /// </summary>
    public BakeTextureInfo(Texture2D diffuseTexture, Texture2D normalTexture, Texture2D specularTexture)
    {
      DiffuseTexture = diffuseTexture;
      NormalTexture = normalTexture;
      SpecularTexture = specularTexture;
    }

    /// <summary>
    /// Needs DiffuseTexture and TexTransform to be non-null. The quad's texture-coordinate corners
    /// come from a box of uvBoundsSize centred on zero, which is transformed, shifted back to a
    /// corner origin and divided by the diffuse texture's pixel size.
    /// </summary>
    public void CreateQuad(Vector2 uvBoundsSize)
    {
      // Any previous quad is disposed before a new one replaces it.
      Quad?.Dispose();
      Quad = null;

      var diffuseTextureSize = new Vector3(DiffuseTexture.Width, DiffuseTexture.Height, 1);

      Vector3 halfSize = new Vector3(uvBoundsSize / 2, 1);
      Vector3 maxPos = halfSize;
      Vector3 minPos = -halfSize;

      Matrix tcTransform = TexTransform.TexCoordTransform;

      minPos = Vector3.Transform(minPos, tcTransform);
      maxPos = Vector3.Transform(maxPos, tcTransform);

      minPos += halfSize;
      maxPos += halfSize;

      // With an identity transform, bounds of 512 by 256 and a 1024 by 1024 texture, the corners
      // become (0, 0) and (0.5, 0.25) before Y is flipped.
      minPos /= diffuseTextureSize;
      maxPos /= diffuseTextureSize;

      var flipY = new Vector2(1, -1);

      Quad = new Quad(null, minPos.XY() * flipY, maxPos.XY() * flipY);
      // The half-unit translation is applied before the scale to uvBoundsSize.
      Quad.World = Matrix.CreateTranslation(0.5f, 0.5f, 0f) * Matrix.CreateScale(uvBoundsSize.X, uvBoundsSize.Y, 1f);
    }

    public void Dispose()
    {
      // Only the quad is released; the three textures are not disposed here.
      Quad?.Dispose();

      GC.SuppressFinalize(this);
    }

    ~BakeTextureInfo()
    {
      // Runs the same Dispose path when Dispose was never called, since a call to Dispose
      // suppresses this finalizer.
      Dispose();
    }
  }
}
