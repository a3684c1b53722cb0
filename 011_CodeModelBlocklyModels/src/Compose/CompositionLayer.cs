/*
 * Groups child layers into one composed model. Options and world transforms flow down to the
 * children, and the composition is placed against its parent through a base pattern layer chosen
 * from its children. CreateBModel builds every child first, then runs ComposeCSG over the whole
 * group and keeps the resulting meshes per child in CSGMeshes, with their buffers owned by
 * csgOwner. CreateLinkedModelContext merges the children's contexts around the first one as the
 * base. The bubble-up methods carry split-face materials and texture coordinates upward after CSG.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CodeModel._2_0;
using Microsoft.Xna.Framework;
using SandboxLib.MathSpace;
using Newtonsoft.Json;
using SandboxLib.Render;
using CodeModel.Blockly.Models.Blocks;
using SandboxLib.Cache;
using SandboxLib.Utils;
using SandboxLib;

namespace CodeModel.Blockly.Models.Compose
{
    public class CompositionLayer : ComposeRuntimeLayer
    {
        /// <summary>
        /// Owns the CSG buffers; replaced on each CreateBModel and freed in FreeMembers.
        /// </summary>
        public GCFreeOwner csgOwner = null;

        //Exclude csg children from store and revert. Children are restored via csg sources.
        public Dictionary<ComposeRuntimeLayer, List<CSGMesh>> CSGMeshes = new Dictionary<ComposeRuntimeLayer, List<CSGMesh>>();

        public CompositionLayer(ComposeLayerBlock block = null)
            : base(block)
        {
        }

        /// <summary>
        /// Chosen by basePatternSelector: an empty value or :base takes the first child, and any
        /// other value takes the first child whose BaseTag matches. That child's own
        /// BasePatternLayer is returned, so nested compositions resolve down to a pattern layer.
        /// Returns null when there are no children or no tag matches.
        /// </summary>
        public override PatternLayer BasePatternLayer
        {
            get
            {
                var refTag = (Block?.layer as ComposeRHSComposeVarBlock)?.basePatternSelector;

                ComposeRuntimeLayer match = null;
                if (string.IsNullOrEmpty(refTag) || refTag == ":base")
                {
                    match = Layers.FirstOrDefault();
                }
                else
                {
                    match = Layers.FirstOrDefault(l => l.BaseTag == refTag);
                }

                return match?.BasePatternLayer;
            }
        }

        public override IEnumerable<PatternLayer> AllPatternLayers
        {
            get
            {
                foreach (var c in Layers)
                    foreach (var t in c.AllPatternLayers)
                        yield return t;
            }
        }

        /// <summary>
        /// With CSG enabled, children combined by Add or Subtract are left out, together with
        /// everything beneath them.
        /// </summary>
        public override IEnumerable<PatternLayer> AllSelectableLayers(bool includeNestedPatterns)
        {
            foreach (var c in Layers)
            {
                if (BProject.EnableCSG == false || (c.booleanOp != BooleanOp.Add && c.booleanOp != BooleanOp.Subtract))
                {
                    foreach (var t in c.AllSelectableLayers(includeNestedPatterns))
                        yield return t;
                }
            }
        }

        /// <summary>
        /// Combined options are computed before the children so they inherit them; SetModelWorld
        /// runs last, after every child has been given its geometry.
        /// </summary>
        public override void CreateGeometry(ComposeOptions parentOptions)
        {
            CombinedOptions = Layer_Options.CombineWithParent(parentOptions);

            if (Layers.Count > 0)
            {
                foreach (var l in Layers)
                    l.CreateGeometry(CombinedOptions);
            }

            SetModelWorld();
        }

        public override void CreateBModel(SRTMatrix parentWorld, ComposeOptions parentOptions, bool csgEnabled, bool physicsOn, VisualisationContainer vc)
        {
            Meshes.Clear();
            CSGMeshes.Clear();
            // CombinedWorld is set before the children are built, since each child receives it as
            // its parent world.
            CombinedWorld = World.Add(parentWorld);
            CombinedOptions = Layer_Options.CombineWithParent(parentOptions);

            foreach (var l in Layers)
            {
                l.CreateBModel(CombinedWorld, CombinedOptions, csgEnabled, physicsOn, vc);
            }

            // A failing CSG pass is swallowed and leaves an empty result, so the build carries on
            // without CSG meshes.
            try
            {
                //Always create csgOwner so that it can be appended to during operations (such as split) that
                //may occur during the csg process
                csgOwner = new GCFreeOwner();
                CSGMeshes = ComposeCSG.CSGLayers(csgOwner, this, csgEnabled, BProject.VisCSGProcess ? vc : null);
            }
            catch (Exception)
            {
                CSGMeshes = new Dictionary<ComposeRuntimeLayer, List<CSGMesh>>();
            }
        }

        public override void CreateUVMeshes(bool uvIsAvailable, VisualisationContainer vc = null)
        {
            foreach (var l in Layers)
            {
                l.CreateUVMeshes(uvIsAvailable, vc);
            }
        }

        /// <summary>
        /// Returns null for an empty composition, and children that return no context are skipped.
        /// The first child with a context becomes the base. Later pattern layers are appended to
        /// the base after AddBoneInfo has tried to attach their bone. Later compositions join their
        /// base layer to the active base when their bone can be parented; otherwise all their
        /// models go to the rest.
        /// </summary>
        public override LinkedModelContext CreateLinkedModelContext()
        {
            if (Layers.Count == 0)
                return null;

            var mainCtx = new LinkedModelContext();
            foreach (var l in Layers)
            {
                var ctx = l.CreateLinkedModelContext();
                if (ctx != null)
                {
                    if (l is PatternLayer)
                    {
                        if (mainCtx.ActiveModels.Count == 0)
                        {
                            mainCtx.AddPatternContext(ctx, l.bonePrefix);
                        }
                        else if (AddBoneInfo(mainCtx.BaseLayer.BaseLayer, l))
                        {
                            mainCtx.AppendPatternToBase(ctx, l.bonePrefix);
                        }
                        else
                        {
                            mainCtx.AppendPatternToBase(ctx, l.bonePrefix);
                        }
                    }
                    else if (l is CompositionLayer)
                    {
                        // A nested composition's own base layer is looked up in its context so it
                        // can be joined to this composition's base.
                        var baseLyr = ctx.GetActive((l as CompositionLayer).BasePatternLayer);

                        if (mainCtx.ActiveModels.Count == 0)
                        {
                            mainCtx.SetContextAsBaseAndRestOf(baseLyr, ctx, l.bonePrefix);
                        }
                        else if (l.Block.bone != null && l.Block.bone.SetBoneParent(mainCtx.BaseLayer.BaseLayer.PatternInstance, baseLyr.BaseLayer.PatternInstance))
                        {
                            mainCtx.AppendToActiveBaseAndRestOf(baseLyr, ctx, l.bonePrefix);
                        }
                        else
                        {
                            mainCtx.AppendAllToRestOf(ctx, l.bonePrefix);
                        }
                    }
                }
            }

            return mainCtx;
        }

        /// <summary>
        /// Tries to parent the layer's bone to the base layer's pattern, and also returns true for
        /// any layer with a boolean op. The layer is cast to PatternLayer, so only pattern layers
        /// are expected here.
        /// </summary>
        private static bool AddBoneInfo(PatternLayer baseLayer, ComposeRuntimeLayer layer)
        {
            bool transformAllMeshes = layer.Block?.bone != null && layer.Block.bone.SetBoneParent(baseLayer.PatternInstance, (layer as PatternLayer).PatternInstance);
            if (!transformAllMeshes && (layer as PatternLayer).booleanOp != BooleanOp.None)
            {
                transformAllMeshes = true;
            }
            return transformAllMeshes;
        }

        /// <summary>
        /// Checks this layer itself first, then each ancestor in turn.
        /// </summary>
        public bool IsInParentChain(ComposeLayerBlock layerBlock)
        {
            ComposeRuntimeLayer p = this;
            do
            {
                if (p.Block == layerBlock)
                {
                    return true;
                }
                p = p.Parent;
            } while (p != null);

            return false;
        }

        /// <summary>
        /// Copies each original face's material onto the faces that replaced it after a split, then
        /// repeats the same step for every ancestor.
        /// </summary>
        public override void BubbleUpUpdateCSGMeshSplitFaceMaterials()
        {
            foreach (var l in CSGMeshes)
            {
                foreach (var c in l.Value)
                {
                    foreach (var r in c.SplitFacesReplacements)
                    {
                        foreach (var f in r.Value)
                        {
                            f.Material = r.Key.Material;
                        }
                    }
                }
            }

            Parent?.BubbleUpUpdateCSGMeshSplitFaceMaterials();
        }

        /// <summary>
        /// Children are handled before this layer. One completedFaces set is shared by every CSG
        /// mesh of this composition, and each call receives the full mesh list of the same child.
        /// </summary>
        public override void BubbleUpReverseInterpolateSplitFaceTexCoords()
        {
            foreach (var l in Layers)
            {
                l.BubbleUpReverseInterpolateSplitFaceTexCoords();
            }

            if (CSGMeshes != null)
            {
                var completedFaces = new HashSet<VertexPoint>();
                foreach (var l in CSGMeshes)
                {
                    foreach (var c in l.Value)
                    {
                        c.InterpolateSplitFaceTexCoords(completedFaces, l.Value);
                    }
                }
            }
        }

        /// <summary>
        /// A root composition, or one with no children, gets an identity placement carrying only
        /// its mirror axes. Otherwise its base pattern layer is the source and the parent's base
        /// pattern layer is the target. isForComposition is set because the source marker must be
        /// taken through that base layer's World.
        /// </summary>
        override public void SetModelWorld(Nullable<Vector3> scaleMod = null, Nullable<Vector3> transMod = null)
        {
            var parentlayer = Parent?.BasePatternLayer;
            var currentLayer = BasePatternLayer;

            if (parentlayer == null || Layers.Count == 0)
            {
                World = SRTMatrix.Identity;
                World.mirror = Layer_Options.mirrorAxes;
                return;
            }

            World = ScaleRotateMoveInstance(Block, currentLayer, parentlayer, true, scaleMod, transMod);
        }

        /// <summary>
        /// Updates itself before its children, since each child folds in this layer's
        /// CombinedWorld.
        /// </summary>
        public override void UpdateWorldFromBlocks()
        {
            InternalUpdateWorldFromBlocks();

            foreach (var l in Layers)
            {
                l.UpdateWorldFromBlocks();
            }
        }

        public override void CreateRenderMeshes()
        {
            foreach (var c in Layers)
                c.CreateRenderMeshes();
        }

        public override void RecreatePhysicsIfExist(SRTMatrix deltaWorld)
        {
        }
        /// <summary>
        /// CSG buffers are released before the regular members and the children.
        /// </summary>
        public override void FreeMembers()
        {
            if (csgOwner != null)
            {
                csgOwner.FreeMembers();
                csgOwner = null;
            }
            base.FreeMembers();
        }
    }
}
