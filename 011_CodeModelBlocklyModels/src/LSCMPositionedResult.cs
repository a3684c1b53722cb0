/*
 * Pairs one flattened mesh with its 2D layout data. The constructor converts the mesh to a buffer,
 * and TexCoordPositions and TexCoords are filled afterwards. ToMesh builds a new mesh whose vertex
 * positions are those 2D positions. CalculateBoundingBox measures the positions, and
 * CopyTexCoordsToAuxMeshes copies the buffer's texture coordinates onto the step's auxiliary
 * meshes face by face.
 */
using CodeModel._2_0;
using CodeModel.Updater.Diff;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib;
using SandboxLib.Cache;
using SandboxLib.MathSpace;
using SandboxLib.Utils;
using System.Collections.Generic;

namespace CodeModel.Blockly.Models
{
  public class LSCMPositionedResult : BaseId
  {
    public readonly LSCMFlattenMeshStep Step;
    public readonly BMeshBuffer buffer;
    public readonly List<Vector2> TexCoordPositions = new List<Vector2>();
    public readonly List<Vector2> TexCoords = new List<Vector2>();
    public Vector2 uvMaxTexCoordPos;
    public Texture2D DiffuseTexture;
    public Texture2D NormalTexture;
    public Texture2D SpecularTexture;

    //-----------------------------------------------------------------------

    public LSCMPositionedResult(IGCFreeOwner owner, LSCMFlattenMeshStep step, BMesh mesh)
    {
      Step = step;
      buffer = mesh.ToBuffer(owner, false, true);
    }

    public Ode.Model.ODEMesh ToMesh(IGCFreeOwner owner)
    {
      // Temporary vertex clones live in a private owner that is disposed when ToMesh returns; only
      // the finished mesh belongs to the caller's owner.
      using (var newOwner = new GCFreeOwner())
      {
        var builder = PathBuilder.Create(newOwner, buffer.Builder.Vertices.Count, 0);

        // Buffer vertices and TexCoords are indexed by the position index, so both need at least
        // TexCoordPositions.Count entries.
        for (int i = 0; i < TexCoordPositions.Count; i++)
        {
          var newPoint = buffer.Builder.Vertices[i].Clone(newOwner);
          newPoint.Position = new TexCoordVector3(TexCoordPositions[i]);
          newPoint.TexCoords = TexCoords[i];

          builder.Vertices.Add(newPoint);
        }

        // The buffer's index list is lent to the builder only for the ToMesh call, and the
        // builder's own list is put back afterwards.
        var oldIndicies = builder.Indicies;
        builder.Indicies = buffer.Builder.Indicies;
        var mesh = builder.ToMesh(owner);
        builder.Indicies = oldIndicies;

        return mesh;
      }
    }

    public BoundingBox CalculateBoundingBox()
    {
      // With no positions the box stays inverted, with min at float.MaxValue and max at
      // float.MinValue.
      var min = new Vector2(float.MaxValue);
      var max = new Vector2(float.MinValue);

      foreach (var pt in TexCoordPositions)
      {
        min = Vector2.Min(min, pt);
        max = Vector2.Max(max, pt);
      }

      return new BoundingBox(new Vector3(min, 0), new Vector3(max, 0));
    }

    public void CopyTexCoordsToAuxMeshes()
    {
      foreach (var auxMesh in Step.AuxMeshes)
      {
        for (int i = 0; i < auxMesh.Mesh.Faces.Count; i++)
        {
          // Faces are paired by index, and the loop stops once the buffer mesh runs out of faces.
          if (i >= buffer.bMesh.Faces.Count)
            break;

          var resultFace = buffer.bMesh.Faces[i];
          var auxFace = auxMesh.Mesh.Faces[i];

          // Faces whose loop counts differ are left untouched.
          if (auxFace.Loops.Count == resultFace.Loops.Count)
            for (int j = 0; j < auxFace.Loops.Count; j++)
              auxFace.Loops[j].Vertex.TexCoords = resultFace.Loops[j].Vertex.TexCoords;
        }
      }
    }
  }
}
