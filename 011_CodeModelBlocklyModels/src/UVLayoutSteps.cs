/*
 * Flattens a block's mesh into a 2D layout and bakes the block's textures into a render target for
 * that layout. A native unwrap produces two coordinates per vertex, which are checked for
 * all-zero, NaN or near-zero results. A border strip is then added around each boundary, and the
 * layout is scaled to the mesh's world size, flipped in Y and transformed about its centre.
 * Finally it is normalised into TexCoords and placed at the shared layout's running origin.
 * Perform must succeed before CreateTextures, which reads the stored flattenedMesh and its
 * unoffset extent.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib;
using SandboxLib.Cache;
using SandboxLib.Foundations;
using SandboxLib.MathSpace;
using SandboxLib.Render;
using SandboxLib.Renderers.Renderers.Manual;
using SandboxLib.Utils;
using Sandbox.Visualisation;
using CodeModel._2_0;
using CodeModel.Blockly.Models.UV;
using CodeModel.Blockly.Models.Blocks;
using CodeModel.Blockly.Models._3d;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace CodeModel.Blockly.Models
{
    /// <summary>
    /// One flatten step for one block. Perform fills flattenedMesh, and CreateTextures later
    /// renders Textures into a target sized by that result.
    /// </summary>
    public class LSCMFlattenMeshStep : ILayoutStep
    {
        /// <summary>
        /// Used as the source of the block errors dispatched when GetResult rejects the unwrap.
        /// </summary>
        public readonly BlocklyBlock block;
        /// <summary>
        /// Only this mesh's Mesh is flattened by Perform; AuxMeshes appear here only through
        /// AllMeshes.
        /// </summary>
        public UVMesh Mesh;
        public readonly List<UVMesh> AuxMeshes;
        /// <summary>
        /// Null until Perform succeeds, and reset to null at the start of every Perform call.
        /// </summary>
        public LSCMPositionedResult flattenedMesh;
        public readonly List<BakeTextureInfo> Textures;

        /// <summary>
        /// Lazily yields the primary mesh first, then each auxiliary mesh in list order.
        /// </summary>
        public IEnumerable<UVMesh> AllMeshes
        {
            get
            {
                yield return Mesh;
                foreach (var uv in AuxMeshes)
                    yield return uv;
            }
        }

        public LSCMFlattenMeshStep(BlocklyBlock block)
        {
            this.block = block;
            AuxMeshes = new List<UVMesh>();
            Textures = new List<BakeTextureInfo>();
        }

        public void AddTexture(BakeTextureInfo bakeInfo)
        {
            Textures.Add(bakeInfo);
        }

        // Native C++ function
        [DllImport("uv_fast_unwrap.dll")]
        public static extern unsafe void CalculateUVCoordinates(float* vertices, int vertCount, ushort[] indices, int faceCount, float[] out_UVs);

        /// <summary>
        /// Packs every vertex position as three consecutive floats in unmanaged memory; for
        /// example, 4 vertices take 12 floats. The native routine writes two floats per vertex into
        /// out_UVs, and the face count is the index count divided by three, so 6 indices give 2
        /// faces.
        /// </summary>
        private static unsafe void CalculateUVCPP(PathBuilder builder, float[] out_UVs, WorldMatrix world)
        {
            float* vertices = (float*)Marshal.AllocHGlobal(builder.Vertices.Count * 3 * Marshal.SizeOf(typeof(float)));
            ushort[] indices;
            for (int i = 0; i < builder.Vertices.Count; ++i)
            {
                Vector3 position = builder.Vertices[i].Position.Value;
                int offset = i * 3;
                vertices[offset] = position.X;
                vertices[offset + 1] = position.Y;
                vertices[offset + 2] = position.Z;
            }
            // The builder's backing array is passed as is; the face count below comes from
            // Indicies.Count, not from the array length.
            indices = builder.Indicies.InternalArray;
            try
            {
                // An exception here is dropped, and GetResult then sees whatever the buffer holds,
                // which is zeros from its creation unless the call wrote to it.
                CalculateUVCoordinates(vertices, builder.Vertices.Count, indices, builder.Indicies.Count / 3, out_UVs);
            }
            catch
            {
            }
            // The unmanaged vertex buffer is released after the call returns or throws.
            Marshal.FreeHGlobal((IntPtr)vertices);
        }

        /// <summary>
        /// Clearing flattenedMesh first means a rejected unwrap leaves nothing for CreateTextures,
        /// which then returns early. On success, the result is also added to the shared layout's
        /// FlattenedMeshes.
        /// </summary>
        public bool Perform(UVFlattenedLayout flattenResult)
        {
            flattenedMesh = null;
            var result = GetResult(Mesh.Mesh, flattenResult);
            if (result == null)
                return false;
            flattenedMesh = result;
            flattenResult.FlattenedMeshes.Add(result);
            return true;
        }

        /// <summary>
        /// Debug view of the mesh, built only when visualisation is on and under the render lock. A
        /// null mesh ends it early.
        /// </summary>
        static void VisMesh(MethodVisualisationPoint vis, PathBuilder mesh)
        {
            if (VisualisationCore.On)
            {
                using var owner = new GCFreeOwner();
                {
                    lock (BProject.UserSelection.UpdateRenderLock)
                    {
                        var model = mesh.ToMesh(owner, VBZero: false);
                        if (model == null)
                            return;
                        model.ToModel();
                    }
                }
            }
        }

        /// <summary>
        /// Debug view that draws the mesh with each vertex moved to its 2D coordinate scaled by
        /// 1000. It copies only as many vertices as there are positions, so Builder must have at
        /// least that many vertices.
        /// </summary>
        static void VisTexCoordMesh(
            MethodVisualisationPoint vis, PathBuilder Builder, List<Vector2> TexCoordPositions, 
            Vector2 lastCoords, Vector2 curCoords, Vector2 nextCoords, Vector2 outwardDir
        )
        {
            if (VisualisationCore.On)
            {
                int scale = 1_000;
                using var owner = new GCFreeOwner();
                {
                    lock (BProject.UserSelection.UpdateRenderLock)
                    {
                        var builder = PathBuilder.Create(owner, Builder.Vertices.Count, 0);
                        for (var i = 0; i < TexCoordPositions.Count; ++i)
                        {
                            var vert = Builder.Vertices[i].Clone(owner);
                            
                            vert.Position = new TexCoordVector3(TexCoordPositions[i] * scale);
                            builder.Vertices.Add(vert);
                        }
                        var prevInds = builder.Indicies;
                        // Borrows the source mesh's index list for ToMesh and restores the copy's
                        // own list afterwards, so the source faces draw over the 2D positions.
                        builder.Indicies = Builder.Indicies;

                        var model = builder.ToMesh(owner, VBZero: null);
                        builder.Indicies = prevInds;
                        model.ToModel();
                    }
                }
            }
        }

        /// <summary>
        /// Applied about the layout centre after the Y flip in GetResult; its translation also sets
        /// where the layout's minimum corner lands.
        /// </summary>
        public SRTMatrix Transform = SRTMatrix.Identity;
        /// <summary>
        /// Texture size is the rounded layout extent, so (511.6, 255.4) gives 512 by 256. A zero or
        /// negative size, an empty texture list or a missing flattened result skips all rendering.
        /// </summary>
        public void CreateTextures(UVLayoutBlock uvBlock, int stepIndex, bool status = true, bool reuseRenderTarget = true)
        {
            if (Textures.Count == 0 || flattenedMesh == null)
                return;

            Vector2 uvMax = flattenedMesh.uvMaxTexCoordPos;
            Point texSize = new Point((int)Math.Round(uvMax.X), (int)Math.Round(uvMax.Y));
            if (texSize.X <= 0 || texSize.Y <= 0)
                return;

            foreach (var tex in Textures)
            {
                // Each quad is built against the same extent as the render target, one layout unit
                // per pixel.
                tex.CreateQuad(uvMax);
            }

            if (status)
                BProject.Instance.DispatchStatus("Creating UV Textures...");
            var renderer = DI.Import<ForwardRenderer>();
            // The pass index chooses the clear colour, the texture each quad draws and the result
            // slot together; index 0 pairs a transparent clear, the diffuse textures and
            // DiffuseTexture.
            for (int i = 0; i < 1; i += 1)
            {
                // The target is looked up by block and step index, and the reuse flag decides
                // whether an existing one may be returned.
                var rt = UVCreator.GetOrCreateUVLayoutStepRenderTarget(uvBlock, stepIndex, renderer.Device, texSize.X, texSize.Y, reuseRenderTarget);
                renderer.Render(0, (IMessageRenderer r) =>
                {
                    renderer.Device.SetRenderTarget(rt);
                    if(i == 0)
                        renderer.Device.Clear(Color.Transparent);
                    else if(i == 1)
                        renderer.Device.Clear(new Color(128, 128, 255, 255));
                    else
                        renderer.Device.Clear(Color.White);

                    // Maps 0 to texSize on each axis onto the whole target, so quad coordinates in
                    // layout units land on matching pixels.
                    var ortho = Matrix.CreateOrthographicOffCenter(
                        0f, texSize.X,
                        0f, texSize.Y,
                        0f, -1f
                    );
                    renderer.ForwardEffectShader.Set_ShaderGlobal_ViewProjection(ref ortho);
                    renderer.ForwardEffectShader.World = Matrix.Identity;

                    // No depth test and no culling, so quads draw in list order with later ones
                    // overwriting earlier ones, including mirrored ones.
                    renderer.WithStates(BlendState.Opaque, DepthStencilState.None, RasterizerState.CullNone, () =>
                    {
                        foreach (var tex in Textures)
                        {
                            if(i == 0) 
                                tex.Quad.DiffuseTexture = tex.DiffuseTexture;
                            else if(i == 1)
                                tex.Quad.DiffuseTexture = tex.NormalTexture;
                            else
                                tex.Quad.DiffuseTexture = tex.SpecularTexture;
                            tex.Quad.Render(renderer);
                        }
                    });
                });
                // The target is unbound before it is stored as a texture on the result.
                renderer.Device.SetRenderTarget(null); // done.
                if (i == 0)
                    flattenedMesh.DiffuseTexture = rt;
                else if (i == 1)
                    flattenedMesh.NormalTexture = rt;
                else
                    flattenedMesh.SpecularTexture = rt;
            }
            if (status)
                BProject.Instance.DispatchStatus(null);
        }

        [AlgorithmVisualisation]
        public LSCMPositionedResult GetResult(BMesh mesh, UVFlattenedLayout mut_flattenResult)
        {
            var vis = Sandbox.Visualisation.Global.H.Info("GetResult", Color.Red);

            // The result carries its own buffer, and the builder taken from it is the one that
            // gains border vertices and faces.
            var result = new LSCMPositionedResult(mut_flattenResult.Owner, this, mesh);
            var builder = result.buffer.Builder;

            VisMesh(vis, builder);

            // Calculate + optimize UVs
            Vector2 uvMin = new Vector2(float.MaxValue), uvMax = new Vector2(float.MinValue);
            // Stays true only if every vertex came back at exactly (0, 0).
            bool allZero = true;
            using (GCFreeOwner uvCacheOwner = new GCFreeOwner())
            {
                // Two zero-filled floats per vertex receive the native output.
                var uvBuilderInds = OpenList<float>.Create(uvCacheOwner, builder.Vertices.Count * 2, resetNewToZero: true);

                CalculateUVCPP(builder, uvBuilderInds.InternalArray, mesh.World.Transform.Transform);
                // The native code writes into the backing array directly, so the filled length is
                // set by hand before indexing.
                uvBuilderInds.FilledLength = builder.Vertices.Count * 2;
                for (int i = 0; i < builder.Vertices.Count; ++i)
                {
                    int origi = i * 2;
                    var vertContent = new Vector2(uvBuilderInds[origi], uvBuilderInds[origi + 1]);
                    if (vertContent != Vector2.Zero)
                        allZero = false;
                    result.TexCoordPositions.Add(vertContent);
                    uvMin = Vector2.Min(uvMin, vertContent);
                    uvMax = Vector2.Max(uvMax, vertContent);
                }
            }

            if (allZero)
            {
                BProject.Instance.DispatchError(new BlockErrorItem(block, BlockErrorType.Error, "LSCM algorithm produced all-zero UV coordinates. This usually means the boundary is invalid.", "", UVCreator.ErrorTag));
                return null;
            }

            if (uvMin.IsNaN() || uvMax.IsZeroOrNaN())
            {
                BProject.Instance.DispatchError(new BlockErrorItem(block, BlockErrorType.Error, "LSCM algorithm produced NaN UV coordinates.", "", UVCreator.ErrorTag));
                return null;
            }

            Vector2 uvDelta = uvMax - uvMin;
            // Rejects layouts whose extent is tiny; for example, 0.002 by 0.002 gives a squared
            // length of 8e-6, which is under 1e-5.
            if (uvDelta.LengthSquared() <= 1e-05f)
            {
                BProject.Instance.DispatchError(new BlockErrorItem(block, BlockErrorType.Error, "LSCM algorithm produced near-zero coordinates.", "", UVCreator.ErrorTag));
                return null;
            }

            // The border is added before shifting and scaling so its vertices take part in both,
            // and it widens uvMin and uvMax.
            AddBorderToBuilder(mesh, builder, result.TexCoordPositions, ref uvMin, ref uvMax);
            // Moves the minimum corner to the origin; for example, min (-1, 0.5) and max (3, 2.5)
            // become min (0, 0) and max (4, 2).
            if(uvMin != Vector2.Zero) {
                for(int i=0;i < result.TexCoordPositions.Count; ++i) {
                    result.TexCoordPositions[i] -= uvMin;
                }
                uvMax -= uvMin;
                uvMin = Vector2.Zero;
            }

            // only ajust scale in this one case.
            var mult = new Vector2(builder.AABB.Value.Transform(mesh.World.Transform.TransformMat).GetSize().MaxComponent() / Math.Max(uvMax.X, uvMax.Y));
            // Scales the layout so its largest extent equals the longest side of the mesh's
            // world-space bounding box. Both axes share one factor, so the aspect ratio is kept;
            // for example a 4-unit box over a 2 by 8 layout gives a factor of 0.5 on both axes.
            // A zero factor or a factor of exactly one leaves the positions untouched.
            if (mult != Vector2.Zero && mult != Vector2.One)
            {
                for (var i = 0; i < result.TexCoordPositions.Count; ++i)
                {
                    result.TexCoordPositions[i] *= mult;
                }
                uvMax *= mult;
            }

            // flip bit...
            Vector2 uvCenter = (uvMin + uvMax) / 2f;

            // We need to translate to zero, 
            var UVCenter3 = ((Matrix.CreateTranslation(-uvCenter.X,-uvCenter.Y, 0) * Matrix.CreateScale(1f, -1f,1f)) * Transform.TransformMat) * Matrix.CreateTranslation(uvCenter.X, uvCenter.Y, 0);

            // Optmize which is supposed to reduce unnecessary space and ensure that 0,0 is the start of the UV map
            Vector2 uvMinNew = new Vector2(float.MaxValue), uvMaxNew = new Vector2(float.MinValue);
            // The matrix moves the centre to the origin, flips Y, applies Transform and moves the
            // centre back, so the flip and the transform act about the centre. The bounds are then
            // recomputed from the moved points.
            for (int i = 0; i < result.TexCoordPositions.Count; ++i)
            {
                Vector2 newPoint = Vector2.Transform(result.TexCoordPositions[i], UVCenter3);
                result.TexCoordPositions[i] = newPoint;
                uvMinNew = Vector2.Min(uvMinNew, newPoint);
                uvMaxNew = Vector2.Max(uvMaxNew, newPoint);
            }
            var translation = Transform.translation;
            // Shifts the layout so its minimum corner lands on Transform's XY translation; for
            // example, min (-2, 1) with translation (5, 0) gives a delta of (7, -1).
            if (uvMinNew != Vector2.Zero || translation != Vector3.Zero)
            {
                Vector2 deltaM = -uvMinNew + translation.XY();
                for (var i = 0; i < result.TexCoordPositions.Count; ++i) {
                    result.TexCoordPositions[i] += deltaM;
                }
                uvMinNew += deltaM;
                uvMaxNew += deltaM;
            }
            // Stored before the layout origin is added, so CreateTextures sizes its target by this
            // step's own extent.
            result.uvMaxTexCoordPos = uvMaxNew;

            for (int i = 0; i < result.TexCoordPositions.Count; ++i)
            {
                // Each position is divided by the maximum corner per axis; for example, (4, 1)
                // over a maximum of (8, 2) gives (0.5, 0.5).
                result.TexCoords.Add(result.TexCoordPositions[i] / uvMaxNew);
            }
            // Places this step after earlier steps by offsetting every position by the layout's
            // running origin.
            if (mut_flattenResult.currentOrigin != Vector2.Zero)
            {
                for (int i = 0; i < result.TexCoordPositions.Count; ++i)
                {
                    result.TexCoordPositions[i] += mut_flattenResult.currentOrigin;
                }
                uvMaxNew += mut_flattenResult.currentOrigin;
            }

            // With origin (0, 0) and extent (8, 2), the next step starts at X 8, and nextYY
            // becomes at least 2.
            mut_flattenResult.currentOrigin.X = Math.Max(mut_flattenResult.currentOrigin.X, uvMaxNew.X); // prev X pos becomes max X...
            mut_flattenResult.nextYY = Math.Max(mut_flattenResult.nextYY, uvMaxNew.Y); // max y

            return result;
        }

        [AlgorithmVisualisation]
        private void AddBorderToBuilder(BMesh mesh, PathBuilder mut_builder, List<Vector2> mut_texCoordPositions, ref Vector2 mut_minTexCoord, ref Vector2 mut_maxTexCoord)
        {
            var vis = Sandbox.Visualisation.Global.H.Info("AddBorderToBuilder", Color.Red);

            if (mut_builder.Vertices.Count < 3)
                return;

            float lineWidth = (mut_maxTexCoord - mut_minTexCoord).Max() * 0.06f;

            var boundaryEdges = mut_builder.GetBoundaryEdges();
            // Holds an outward direction for each boundary vertex, computed from the current 2D
            // positions.
            var directions = mesh.GetBoundaryPoint2dDirDeltas(mut_texCoordPositions, mut_builder);

            foreach (var boundaryInfo in boundaryEdges.Boundaries)
            {
                List<VertexPoint> orderedBoundaryIndices = boundaryInfo.UniquePoints().ToList();

                List<VertexPoint> infinitelyShiftedBorderVertices = new List<VertexPoint>();
                for (int i = 0; i < orderedBoundaryIndices.Count; i++)
                {
                    var boundaryVertexIndex = orderedBoundaryIndices[i];
                    // Neighbours wrap around, so the first point's previous neighbour is the last
                    // and the last point's next neighbour is the first.
                    var lastBoundaryVertexIndex = orderedBoundaryIndices[i == 0 ? (orderedBoundaryIndices.Count - 1) : (i - 1)];
                    var nextOriginalBoundaryVertexIndex = orderedBoundaryIndices[(i + 1) % orderedBoundaryIndices.Count];

                    // Get the position and delta
                    Vector2 originalPos = mut_texCoordPositions[mut_builder.VertexIndices[boundaryVertexIndex]];
                    // This and the next neighbour's position feed only the debug view.
                    Vector2 lastBorderPos = mut_texCoordPositions[mut_builder.VertexIndices[lastBoundaryVertexIndex]];

                    Vector2 primaryBorderPos = mut_texCoordPositions[mut_builder.VertexIndices[nextOriginalBoundaryVertexIndex]];
                    Vector2 primaryBorderDelta = directions[boundaryVertexIndex];
                    // Apply the delta, and multiply it by the line width
                    primaryBorderDelta.Normalize();

                    Vector2 shiftedPos = originalPos + primaryBorderDelta * lineWidth;

                    // Keep track of the created VertexPoints
                    var positionBorderVertexPoint = VertexPoint.Create(mut_builder.Owner, new ModelLocalVec3(new Vector3(shiftedPos, 0f)), null);
                    // Each boundary point gets one new vertex at its shifted position.
                    mut_builder.AddVertice(positionBorderVertexPoint);

                    // From the second point on, the quad formed by the previous and current
                    // shifted vertices and their original vertices is split into two triangles.
                    if (infinitelyShiftedBorderVertices.Count > 0)
                    {
                        var prevBorderVert = infinitelyShiftedBorderVertices.Last();
                        mut_builder.AddTriFace(prevBorderVert, positionBorderVertexPoint, lastBoundaryVertexIndex);
                        mut_builder.AddTriFace(positionBorderVertexPoint, boundaryVertexIndex, lastBoundaryVertexIndex);
                    }
                    infinitelyShiftedBorderVertices.Add(positionBorderVertexPoint);

                    // Update the min and max UVs
                    mut_minTexCoord = Vector2.Min(mut_minTexCoord, shiftedPos);
                    mut_maxTexCoord = Vector2.Max(mut_maxTexCoord, shiftedPos);

                    // Keeps one position per added vertex, which VisTexCoordMesh relies on when it
                    // pairs positions with builder vertices by index.
                    mut_texCoordPositions.Add(shiftedPos);
                    VisTexCoordMesh(vis, mut_builder, mut_texCoordPositions, lastBorderPos, originalPos, primaryBorderPos, primaryBorderDelta);
                }

                // Create the merging face between the first vertice and the last
                if (infinitelyShiftedBorderVertices.Count > 0)
                {
                    // The last pair of triangles joins the final and first points and closes the
                    // strip around the loop.
                    var origFirst = orderedBoundaryIndices[0];
                    var newFirst = infinitelyShiftedBorderVertices[0];

                    var origLast = orderedBoundaryIndices.Last();
                    var newLast = infinitelyShiftedBorderVertices.Last();

                    mut_builder.AddTriFace(newLast, newFirst, origLast);
                    mut_builder.AddTriFace(newFirst, origFirst, origLast);

                    VisTexCoordMesh(vis, mut_builder, mut_texCoordPositions, Vector2.Zero, Vector2.One, -Vector2.One, Vector2.One);
                }
            }
        }
    }
    /// <summary>
    /// Performs no work and always reports success.
    /// </summary>
    public class AddLayoutUVStep : ILayoutStep
    {
        public bool Perform(UVFlattenedLayout flattenResult)
        {
            return true;
        }
    }
}
