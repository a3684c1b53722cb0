/*
 * Builds a UV texture layout for a layout block and, if asked, renders that layout into a texture
 * and writes normalized texture coordinates onto the meshes. CreateBlockUV is the entry point. It
 * clears earlier errors and gets a flattened layout from CreateUVFlattenedLayout, which runs the
 * operation block chained after the layout block. It then optionally calls CreateTextures and
 * rewrites vertex coordinates. CreateTextures draws every flattened mesh through an orthographic
 * projection into a render target. That target comes from GetOrCreateUVLayoutRenderTarget, which
 * can cache one target per block and replaces it when the size changes.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Sandbox.Visualisation;
using SandboxLib.Cache;
using SandboxLib.Foundations;
using SandboxLib.MathSpace;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design.Serialization;
using System.Linq;
using CodeModel._2_0;
using CodeModel.Blockly.Models.Compose;
using SandboxLib.States;
using SandboxLib.Renderers.Renderers.Manual;
using SandboxLib.Render;
using Ode.Model;
using O = System.Object;
using C = System.Char;
using B = System.Boolean;
using F = System.Single;
using D = System.Double;
using S = System.UInt32;
using L = System.UInt64;
using N = System.Int32;
using V = System.Int64;
using U = System.UInt16;
using H = System.Int16;
using SB = System.SByte;
using RE = System.String;
using DE = System.Decimal;
using BY = System.Byte;

namespace CodeModel.Blockly.Models._3d
{
    public static class UVCreator
    {
        /// <summary>
        /// Tag object matched by reference identity, so the removal call in CreateBlockUV only
        /// drops errors marked with this same instance.
        /// </summary>
        public static object ErrorTag = new object();

        public static UVFlattenedLayout CreateBlockUV(IGCFreeOwner owner, UVLayoutBlock uvBlock, ComposeRuntimeLayer rootLayer, Boolean setTextureCoordinates, Object createTexturesUpdRenderLock = null, Matrix? texture2dTransform = null, Boolean reuseRenderTarget = true)
        {
            // Runs before a new layout is built, so errors carrying this tag from an earlier run
            // are cleared first.
            BProject.Instance.DispatchRemoveErrorsOnBlockOrChildrenWithTag(ErrorTag);

            // Uses an empty island name prefix and no reusable steps.
            var flattenResult = CreateUVFlattenedLayout(owner, uvBlock, "", rootLayer, null, true);
            if (flattenResult == null) return null;

            var TextureSize = flattenResult.TextureSize;
            if (TextureSize.X <= 0 || TextureSize.Y <= 0) return null;
            // Textures are built only when a lock object is supplied; with null, only the layout
            // and, if requested, the coordinates are produced.
            if (createTexturesUpdRenderLock != null) 
                CreateTextures(uvBlock, flattenResult, createTexturesUpdRenderLock, texture2dTransform, reuseRenderTarget);

            if (setTextureCoordinates)
            {
                //Clear all texture coordinates of the concrete mesh
                foreach (var patternLayer in rootLayer.AllPatternLayers)
                {
                    // Pattern layers without a Mesh are skipped entirely.
                    if (patternLayer.Mesh != null)
                    {
                        foreach (var uvMesh in patternLayer.UVMeshes)
                        {
                            foreach (var vertex in uvMesh.Mesh.Vertices)
                            {
                                // Zeroing first means any vertex that the flattening loop below
                                // does not reach keeps (0,0) rather than a coordinate from an
                                // earlier run.
                                vertex.TexCoords = Vector2.Zero;
                            }
                        }
                    }
                }

                // Converts pixel positions from flattening into 0..1 coordinates with Y flipped.
                // For example, with TextureSizeF (512,256) and position (128,64), u = 128/512 =
                // 0.25 and v = (256-64)/256 = 0.75.
                foreach (var flatteningData in flattenResult.FlattenedMeshes)
                {
                    //Set texture coordinates for verticies that were assigned them during flattening.
                    for (int i = 0, ilen = Math.Min(flatteningData.TexCoordPositions.Count, flatteningData.buffer.Builder.Vertices.Count); i < ilen; i++)
                    {
                        flatteningData.buffer.Builder.Vertices[i].TexCoords = new Vector2(flatteningData.TexCoordPositions[i].X / flattenResult.TextureSizeF.X, (flattenResult.TextureSizeF.Y - flatteningData.TexCoordPositions[i].Y) / flattenResult.TextureSizeF.Y);
                    }
                    // Propagates the coordinates just written from the builder vertices to the
                    // mesh's auxiliary meshes.
                    flatteningData.CopyTexCoordsToAuxMeshes();
                }
                // Runs after every flattened mesh has its coordinates, since it works over the
                // whole root layer.
                rootLayer.BubbleUpReverseInterpolateSplitFaceTexCoords();
            }



            return flattenResult;
        }

        /// <summary>
        /// Only the presence of reuseFlattenSteps is used; it is passed to Execute as a flag. A
        /// null result or a non-positive texture size yields null.
        /// </summary>
        public static UVFlattenedLayout CreateUVFlattenedLayout(IGCFreeOwner owner, UVLayoutBlock uvLayoutBlock, String islandNamesPrefix, ComposeRuntimeLayer rootLayer, UVLayoutExecutionStepsContainer reuseFlattenSteps = null, Boolean canClear = true)
        {
            UVLayoutExecutionStepsContainer uvLayoutExecutionSteps = new UVLayoutExecutionStepsContainer();
            var flatteningMeshes = new HashSet<UVLayoutBlock>();
            flatteningMeshes.Add(uvLayoutBlock);
            // Steps are gathered only from the block directly after the layout block. If that
            // block is not an IUVOperationBlock, the container stays empty when
            // PerformFlattenSteps runs.
            if (uvLayoutBlock.NextSibling is IUVOperationBlock opBlock)
            {
                opBlock.Execute(uvLayoutExecutionSteps, islandNamesPrefix, rootLayer, reuseFlattenSteps != null, flatteningMeshes);
            }
            var flatteningResult = uvLayoutExecutionSteps.PerformFlattenSteps(owner, true);
            if (flatteningResult == null) return null;

            var TextureSize = flatteningResult.TextureSize;
            if (TextureSize.X <= 0 || TextureSize.Y <= 0) return null;
            return flatteningResult;

        }

        public static void CreateTextures(UVLayoutBlock uvBlock, UVFlattenedLayout flattenResult, Object UpdateRenderLock, Matrix? texture2dTransform = null, Boolean reuseRenderTarget = true)
        {
            lock (UpdateRenderLock)
            {
                // A model instance with identity world and no physics space, used only as a
                // drawing vehicle. Meshes are added to it and cleared again for each flattened
                // mesh.
                var uvModel = (ODEModelInstance)new ODEModel().GetInstance(WorldMatrix.Identity, (BEPUphysics.Space)null);

                var TextureSize = flattenResult.TextureSize;
                // Called before drawing; flattened meshes whose DiffuseTexture is null are skipped
                // below.
                flattenResult.Steps.CreateTextures(uvBlock, reuseRenderTarget);

                ForwardRenderer renderer = DI.Import<ForwardRenderer>();


                // The pass index i chooses the clear colour, the source texture and the result
                // slot. The three switches must stay in step.
                for (Int32 i = 0; i < 1; i++)
                {
                    RenderTarget2D b_tex = UVCreator.GetOrCreateUVLayoutRenderTarget(uvBlock, renderer.Device, TextureSize.X, TextureSize.Y, reuseRenderTarget);
                    // Binding the target also sets the viewport to its size, which the projection
                    // below reads.
                    renderer.Device.SetRenderTarget(b_tex);
                    switch (i)
                    {
                        case 0:
                            renderer.Device.Clear(Color.White);
                            break;
                        case 1:
                            renderer.Device.Clear(new Color(128, 128, 255, 255));
                            break;
                        case 2:
                            renderer.Device.Clear(Color.White);
                            break;
                    }
                    // Maps pixel coordinates straight to the target: x runs 0..width and y runs
                    // 0..height from the bottom. This matches the Y flip used for texture
                    // coordinates.
                    var orthoProject = Matrix.CreateOrthographicOffCenter(0, renderer.Device.Viewport.Width, 0, renderer.Device.Viewport.Height, 0, -1);
                    renderer.ForwardEffectShader.Set_ShaderGlobal_ViewProjection(ref orthoProject);
                    var world = WorldMatrix.Identity;
                    if (texture2dTransform != null)
                    {
                        // Applies the transform around the texture centre by moving the centre to
                        // the origin, transforming, then moving back. For a 512×256 texture the
                        // centre is (256,128,0).
                        var center = new Vector3(flattenResult.TextureSizeF / 2, 0);
                        world = new WorldMatrix(Matrix.CreateTranslation(-center) * texture2dTransform.Value * Matrix.CreateTranslation(center));
                    }
                    // Culling is off so triangles draw whatever their winding after flattening.
                    // Depth is off so later meshes paint over earlier ones in list order.
                    renderer.WithStates(BlendState.AlphaBlend, DepthStencilState.None, RasterizerState.CullNone, () =>
                    {
                        // Owns the meshes created by ToMesh during this pass.
                        using (var pk = new GCFreeOwner())
                        {
                            foreach (var flatteningData in flattenResult.FlattenedMeshes)
                            {
                                if (flatteningData.DiffuseTexture != null)
                                {
                                    var posMesh = flatteningData.ToMesh(pk);
                                    if (posMesh != null)
                                    {
                                        uvModel.OdeType.Meshes.Add(posMesh);
                                        switch (i)
                                        {
                                            case 0:
                                                uvModel.OdeType.Texture = flatteningData.DiffuseTexture;
                                                break;
                                            case 1:
                                                uvModel.OdeType.Texture = flatteningData.NormalTexture;
                                                break;
                                            case 2:
                                                uvModel.OdeType.Texture = flatteningData.SpecularTexture;
                                                break;
                                        }
                                        uvModel.world = world;
                                        uvModel.pose = null;
                                        uvModel.Draw(renderer);
                                        // Draws the same mesh again in wireframe with a red
                                        // texture on top of the filled draw; only the rasterizer
                                        // state is given.
                                        if (BProject.ShowUVOutline)
                                        {
                                            renderer.WithStates(null, null, RasterizerStates.WireFrameBias, () =>
                                            {
                                                uvModel.OdeType.Texture = BProject.redTexture;
                                                uvModel.Draw(renderer);
                                            });
                                        }
                                        // Disposing the mesh and clearing the list keeps each
                                        // flattened mesh drawn alone with its own texture.
                                        posMesh.Dispose();
                                        uvModel.OdeType.Meshes.Clear();
                                    }
                                }
                            }
                        }
                    });
                    // The target is unbound before it is stored, since a bound render target
                    // cannot be sampled as a texture.
                    renderer.Device.SetRenderTarget(null);
                    switch (i)
                    {
                        case 0:
                            flattenResult.UVModelDiffuseTexture = b_tex;
                            break;
                        case 1:
                            flattenResult.UVModelNormalTexture = b_tex;
                            break;
                        case 2:
                            flattenResult.UVModelSpecularTexture = b_tex;
                            break;
                    }

                }
            }
        }

        /// <summary>
        /// With reuse on and a non-null block, block.RT is returned if its size matches, and
        /// otherwise it is disposed and replaced by the new target. With reuse off, a fresh target
        /// is returned and the block is left untouched.
        /// </summary>
        public static Microsoft.Xna.Framework.Graphics.RenderTarget2D GetOrCreateUVLayoutRenderTarget(UVLayoutBlock block, GraphicsDevice device, int width, int height, bool reuseRenderTarget)
        {
            if (reuseRenderTarget)
            {
                if(block?.RT != null)
                {
                    if (block.RT.Width == width && block.RT.Height == height)
                    {
                        return block.RT;
                    }
                    block.RT.Dispose();
                    block.RT = null;
                }
            }
            RenderTarget2D b_tex;
            // Target creation is serialized on the shared update/render lock.
            lock (BProject.UserSelection.UpdateRenderLock)
            {
                b_tex = new RenderTarget2D(device, width, height, false, SurfaceFormat.Color, DepthFormat.None);
            }

            if (reuseRenderTarget && block != null)
            {
                block.RT = b_tex;
            }
            return b_tex;
        }

        /// <summary>
        /// Keeps one cached target per step index in block.StepTargets. A cached target of the
        /// right size is returned; otherwise a new target is created and stored under that index,
        /// overwriting the old entry when one exists. With reuse off, the dictionary is not read or
        /// written.
        /// </summary>
        public static RenderTarget2D GetOrCreateUVLayoutStepRenderTarget(UVLayoutBlock block, int stepIndex, GraphicsDevice device, int width, int height, bool reuseRenderTarget)
        {
            bool found = false;
            if (reuseRenderTarget)
            {
                found = block.StepTargets.TryGetValue(stepIndex, out var existingRT);
                if (existingRT != null)
                {
                    if (existingRT.Width == width && existingRT.Height == height)
                    {
                        return existingRT;
                    }
                    existingRT.Dispose();
                    existingRT = null;
                }
            }
            RenderTarget2D b_tex;
            lock (BProject.UserSelection.UpdateRenderLock)
            {
                b_tex = new RenderTarget2D(device, width, height, false, SurfaceFormat.Color, DepthFormat.None);
            }

            if (reuseRenderTarget)
            {
                if (found)
                {
                    block.StepTargets[stepIndex] = b_tex;
                }
                else
                {
                    block.StepTargets.Add(stepIndex, b_tex);
                }
            }
            return b_tex;
        }

        /// <summary>
        /// Only when VisualisationCore.On is set does it project each triangle's VertexPoints into
        /// arrays of positions.
        /// </summary>
        private static void VisOriginToPointAndTriangles(MethodVisualisationPoint vis, Vector3 position, List<VertexPoint[]> triangles)
        {
            if (VisualisationCore.On)
            {
                var x = triangles.Select(t => t.Select(tp => tp.Position).ToArray()).ToArray();
            }
        }
    }
}
