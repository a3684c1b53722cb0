/*
 * Holds one node of a runtime tree built from compose blocks, with pattern layers as leaves and
 * composition layers that group child layers. CreateLayer builds a node from a layer block and,
 * for compositions, its children, while AddLayer and RemoveLayer keep Parent and Layers in step.
 * Each node has a local World, placed by ScaleRotateMoveInstance so that a source marker on the
 * layer lands on a target marker on the parent's base pattern layer. Each node also has a
 * CombinedWorld, which folds in the parent's CombinedWorld and so must be refreshed from the top
 * down. Members registered with AddMember are released recursively by FreeMembers, by Dispose, or
 * by the finalizer.
 */
using CodeModel.Blockly.Models.Blocks;
using CodeModel.Blockly.Models.Physics;
using CodeModel.RagdollUnityClasses;
using Microsoft.Xna.Framework;
using Newtonsoft.Json;
using Ode.Model;
using CodeModel.Blockly.Models.Compose;
using SandboxLib;
using SandboxLib.Cache;
using SandboxLib.MathSpace;
using SandboxLib.Render;
using SandboxLib.Utils;
using Sandbox.Visualisation;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace CodeModel.Blockly.Models.Compose
{
    /// <summary>
    /// Tree node shared by pattern and composition layers; subclasses supply geometry, CSG,
    /// placement and base-layer lookup through the abstract members.
    /// </summary>
    public abstract class ComposeRuntimeLayer : BaseId, IGCFreeOwner, IDisposable
    {
        public ComposeLayerBlock Block;
        public readonly List<ComposeRuntimeLayer> Layers;
        public ComposeRuntimeLayer Parent;

        /// <summary>
        /// Placement relative to the parent layer, written by SetModelWorld; CombinedWorld below is
        /// this value folded with the ancestors' placement.
        /// </summary>
        public SRTMatrix World = SRTMatrix.Identity;
        public ComposeOptions Layer_Options = new ComposeOptions();
        public List<BMesh> Meshes = new List<BMesh>(1);
        public List<RenderMesh> renderMeshes = new List<RenderMesh>(1);

        public SRTMatrix CombinedWorld = SRTMatrix.Identity;
        public ComposeOptions CombinedOptions = new ComposeOptions();

        public BooleanOp booleanOp;
        public ModelRig rig;

        /// <summary>
        /// Source marker position from the last ScaleRotateMoveInstance call, taken after the
        /// layer's new scale and rotation were applied.
        /// </summary>
        public ModelLocalVec3 sourceMarkerPos = ModelLocalVec3.Empty;
        /// <summary>
        /// Set by FreeMembers; nothing in this class clears it again.
        /// </summary>
        public bool IsDisposed = false;

        /// <summary>
        /// Objects whose memory this layer releases in FreeMembers; AddMember makes this layer
        /// their Owner.
        /// </summary>
        public readonly List<IGCFreeMember> Members = new List<IGCFreeMember>(16);

        public ComposeRuntimeLayer(ComposeLayerBlock block)
        {
            this.Block = block;
            this.Layers = new List<ComposeRuntimeLayer>();
        }

        /// <summary>
        /// Returns null when the layer block has no layer input. PatternExtrudeProcessVarBlock is
        /// tested before ComposeVarBlock, and any other block type throws. The processed set is
        /// handed on to CreateLayers for the children, and passing createChildren as false yields a
        /// composition with no children.
        /// </summary>
        public static ComposeRuntimeLayer CreateLayer(ComposeLayerBlock layerBlock, ImmutableHashSet<ComposeVarBlock> processed = null, bool createChildren = true)
        {
            var b = layerBlock.layer?.GetBlock();
            if (b == null) return null;

            ComposeRuntimeLayer layer = null;
            if (b is PatternExtrudeProcessVarBlock)
            {
                layer = new PatternLayer(layerBlock);
            }
            else if (b is ComposeVarBlock)
            {
                layer = new CompositionLayer(layerBlock);
                if (createChildren)
                {
                    var children = (b as ComposeVarBlock).CreateLayers(processed);
                    foreach (var child in children)
                        layer.AddLayer(child);
                }
            }
            else
            {
                throw new NotImplementedException();
            }

            // Options start fresh, and the options block, if present, writes its settings into
            // them.
            layer.Layer_Options = new ComposeOptions();
            layerBlock.options?.UpdateOptions(layer.Layer_Options);
            layer.booleanOp = layerBlock.layer.GetBooleanOp();

            return layer;
        }

        public BlocklyBlock GenericBlock
        {
            get
            {
                // Falls back to the selected model block only when the layer has neither a block
                // nor a parent, as for a root built without a layer block.
                return Block != null || Parent != null ? Block : BProject.UserSelection.SelectedModelBlock;
            }
        }

        /// <summary>
        /// An insertIndex of -1 appends; any other value goes to List.Insert and must lie between 0
        /// and Count. The child's Parent is pointed at this layer.
        /// </summary>
        public void AddLayer(ComposeRuntimeLayer layer, int insertIndex = -1)
        {
            if (insertIndex == -1)
                Layers.Add(layer);
            else
                Layers.Insert(insertIndex, layer);

            layer.Parent = this;
        }

        public void RemoveLayer(ComposeRuntimeLayer layer)
        {
            // Parent is cleared only if the layer really was a child, so removing a layer that is
            // not in the list leaves its Parent as it was.
            if (Layers.Remove(layer))
                layer.Parent = null;
        }

        public void RemoveFromParent()
        {
            Parent?.Layers.Remove(this);
            Parent = null;
        }

        /// <summary>
        /// Builds this layer's placement in a fixed order: scale from the scale block, multiplied
        /// by sourceScaleMod, then rotation, then (unless currentLayer is the base layer itself) a
        /// translation that carries the source marker onto the target marker. Example: a target
        /// marker at (5,0,0) and a source marker at (1,0,0) after scaling and rotating give a
        /// translation of (4,0,0).
        /// </summary>
        public SRTMatrix ScaleRotateMoveInstance(ComposeLayerBlock layerBlock, PatternLayer currentLayer, PatternLayer baseLayer, bool isForComposition, Vector3? sourceScaleMod = null, Vector3? targetTransMod = null)
        {
            var vis = Sandbox.Visualisation.Global.H.Info("ScaleRotateMoveInstance", Color.Green);
            SRTContainer transformContainer = new SRTContainer();

            layerBlock?.scale?.SetTransform(transformContainer, currentLayer);
            if (sourceScaleMod != null)
                transformContainer.Transform.scale *= (Vector3)sourceScaleMod;

            layerBlock?.rotation?.SetTransform(transformContainer, currentLayer);

            // The base layer gets no translation, so it stays where the parent's frame puts it.
            if (baseLayer != currentLayer)
            {
                var targetPosMarker = ModelLocalVec3.Empty;
                if (layerBlock?.targetPosMarker != null)
                {
                    // The target marker is read on the base layer's pattern; with no base layer
                    // there is nothing to aim at, so a warning is raised and the marker keeps its
                    // Empty value.
                    if (baseLayer != null)
                    {
                        layerBlock.targetPosMarker.SetMarkerPosition(baseLayer.PatternInstance, ref targetPosMarker, null);
                    }
                    else
                    {
                        BProject.Instance.DispatchError(new BlockErrorItem(layerBlock, BlockErrorType.Warning, "Target input is ignored for base layers", "Remove the input"));
                    }
                }

                // The offset is added before the base layer's World is applied.
                if (targetTransMod != null)
                    targetPosMarker.value = targetPosMarker.value + (Vector3)targetTransMod;

                Matrix trans;

                if (baseLayer != null)
                {
                    trans = baseLayer.World.TransformMat;
                    Vector3.Transform(ref targetPosMarker.value, ref trans, out targetPosMarker.value);
                }

                sourceMarkerPos = ModelLocalVec3.Empty;
                if (layerBlock != null)
                    layerBlock.sourcePosMarker?.SetMarkerPosition(currentLayer.PatternInstance, ref sourceMarkerPos, vis);

                // Compositions measure the source marker on their base pattern layer, so the
                // marker is first taken through that layer's own World into the composition's
                // frame.
                if (isForComposition)
                {
                    trans = currentLayer.World.TransformMat;
                    Vector3.Transform(ref sourceMarkerPos.value, ref trans, out sourceMarkerPos.value);
                }

                // The new scale and rotation act on the source marker before the translation is
                // solved, so the marker ends up on the target once the full transform is applied.
                var trans2 = transformContainer.Transform.TransformMat;
                Vector3.Transform(ref sourceMarkerPos.value, ref trans2, out sourceMarkerPos.value);

                transformContainer.Transform.translation = targetPosMarker.value - sourceMarkerPos.value;
            }

            // Mirroring comes from this layer's own options, not from the block inputs.
            transformContainer.Transform.mirror = Layer_Options.mirrorAxes;

            return transformContainer.Transform;
        }

        /// <summary>
        /// Checks strict ancestors only; the layer itself does not count.
        /// </summary>
        public bool HasParent(PatternLayer parent)
        {
            ComposeRuntimeLayer findParent = Parent;

            while (findParent != null)
            {
                if (findParent == parent)
                    return true;
                findParent = findParent.Parent;
            }

            return false;
        }

        public bool HasMultipleOccurrences()
        {
            //Function is equivalent to GetAllOccurances().Count() > 1 but without iterating all possible entries
            return GetAllOccurrencesFromRoot().Take(2).Count() > 1;
        }

        /// <summary>
        /// Finds every place in the tree where this layer's slot recurs: each layer whose block
        /// reference equals the parent's block yields its child at this layer's index. The subtree
        /// under a matching layer is not searched further. With no parent block, only this layer is
        /// returned. The pooled stack is handed back to CacheExtensions once the search completes.
        /// </summary>
        public IEnumerable<ComposeRuntimeLayer> GetAllOccurrencesFromRoot(ComposeRuntimeLayer rootOverride = null)
        {
            ComposeRuntimeLayer root = rootOverride == null ? Root : rootOverride;

            var parentBlockRef = Parent?.Block?.layer?.GetBlock();
            if (parentBlockRef == null)
            {
                yield return this;
                yield break;
            }
            var layerIndex = Parent.Layers.IndexOf(this);

            //Depth-first search through the layer structure to find all occurances of Parent
            var stack = CacheExtensions.GetStack<ComposeRuntimeLayer>(5);
            stack.Push(root);
            while (stack.Count > 0)
            {
                var current = stack.Pop();
                if (current.Block?.layer?.GetBlock() == parentBlockRef)
                {
                    //Found a parent, now yield its child
                    var child = current.Layers.ElementAtOrDefault(layerIndex);
                    if (child != null)
                        yield return child;
                }
                else
                {
                    //No parent, continue to search children. May perform some redundent checks
                    //Stack the entries in reverse order so that they are revisited in the correct order
                    foreach (var child in current.Layers.Reverse<ComposeRuntimeLayer>())
                        stack.Push(child);
                }
            }
            CacheExtensions.Free(stack);
        }

        public BlocklyBlock GetBlockRef()
        {
            // The root layer stands for the active model block rather than for a layer block.
            if (this == BProject.UserSelection.rootLayer)
            {
                return BProject.UserSelection.ActiveModelBlock;
            }

            return Block?.layer?.GetBlock();
        }

        public string BaseTag
        {
            get
            {
                return Block?.layer?.GetTagName();
            }
        }
        /// <summary>
        /// Uses the tag name if one is set, otherwise the name of the referenced block when that
        /// block is a variable; can be null.
        /// </summary>
        public string bonePrefix
        {
            get
            {
                if (!string.IsNullOrEmpty(BaseTag))
                {
                    return BaseTag;
                }
                return (Block?.layer?.GetBlock() as IBlockVariable)?.Name;
            }
        }

        /// <summary>
        /// Names are collected from leaf to root and then reversed. Example: a root for model car,
        /// a child tagged wheel and a grandchild tagged hub give car/wheel/hub. Without an active
        /// variable block, the root is named root.
        /// </summary>
        public string Path()
        {
            List<string> path = new List<string>();

            ComposeRuntimeLayer layer = this;
            while (layer != null)
            {
                path.Add(layer.Parent == null ? ((BProject.UserSelection.ActiveModelBlock as IBlockVariable)?.Name ?? "root") : layer.bonePrefix);
                layer = layer.Parent;
            }

            return string.Join("/", path.Reverse<string>());
        }

        public bool LayerIsOnCurrentWorkspace
        {
            get
            {
                // Reads Block without a null check, so it throws for a layer without a block.
                return Block.Tree == BProject.Instance.Master.SelectedTree;
            }
        }

        public ComposeRuntimeLayer Root
        {
            get
            {
                ComposeRuntimeLayer root = this;
                while (root.Parent != null)
                    root = root.Parent;
                return root;
            }
        }

        /// <summary>
        /// Nearest ancestor that is a CompositionLayer, skipping pattern layers in between; null if
        /// there is none.
        /// </summary>
        public CompositionLayer CompositionParent
        {
            get
            {
                ComposeRuntimeLayer composition = Parent;
                while (composition != null && !(composition is CompositionLayer))
                {
                    composition = composition.Parent;
                }
                return composition as CompositionLayer;
            }
        }
        
        public abstract PatternLayer BasePatternLayer
        {
            get;
        }

        /// <summary>
        /// Returns the parent's base pattern layer, or null when there is no parent or when this
        /// layer is that base.
        /// </summary>
        public PatternLayer GetBaseLayerIfExists()
        {
            var baseLayer = Parent?.BasePatternLayer;
            if (baseLayer == this)
            {
                return null;
            }
            return baseLayer;
        }

        public abstract IEnumerable<PatternLayer> AllPatternLayers
        {
            get;
        }

        public abstract IEnumerable<PatternLayer> AllSelectableLayers(bool includeNestedPatterns);

        public IEnumerable<ComposeRuntimeLayer> SelfAndDescendantLayers
        {
            get
            {
                // Uses the SelfAndDescendants helper, following Layers from this layer downwards,
                // starting with this layer.
                return this.SelfAndDescendants(d => d.Layers);
            }
        }

        public IEnumerable<ComposeRuntimeLayer> AllDescendantLayers
        {
            get
            {
                return SelfAndDescendantLayers.Skip(1); //Skips the current layer
            }
        }

        /// <summary>
        /// Recomputes CombinedWorld from the top down: each layer combines its World with the
        /// parent's already updated CombinedWorld and then recurses, so calling this on a subtree
        /// assumes the layers above it are current. The rig and a pattern layer's mesh are moved to
        /// the result.
        /// </summary>
        public void SetSelfAndDescendantsCombinedWorld()
        {
            CombinedWorld = Parent == null ? World : World.Add(Parent.CombinedWorld);

            rig?.SetWorld(CombinedWorld);

            if (this is PatternLayer p)
                p.Mesh?.SetWorld(CombinedWorld);

            foreach (var d in Layers)
                d.SetSelfAndDescendantsCombinedWorld();
        }

        /// <summary>
        /// Re-places this layer from its blocks and folds in the parent's CombinedWorld, so the
        /// parent must be updated first; the rig and every mesh in Meshes follow the result.
        /// </summary>
        protected void InternalUpdateWorldFromBlocks()
        {
            SetModelWorld();
            CombinedWorld = World;
            if (Parent != null)
                CombinedWorld.Addi(Parent.CombinedWorld);

            rig?.SetWorld(CombinedWorld);

            foreach(var m in Meshes)
            {
                m.SetWorld(CombinedWorld);
            }
        }

        /// <summary>
        /// Applies scale and translation modifiers to this layer. When this layer is its parent's
        /// base, the siblings' placement depends on it, so they are re-placed with the same
        /// modifiers, then the parent, and combined worlds are refreshed from the parent down.
        /// </summary>
        public void ModModelWorld(Vector3 scaleMod, Vector3 transMod)
        {
            SetModelWorld(scaleMod, transMod);

            //Parent exists and this is base layer of parent, remod all within parent
            if (this == Parent?.BasePatternLayer)
            {
                // Every sibling other than the base is re-placed, wherever the base sits in the
                // list. A composition with a tag-selected base can place it anywhere.
                foreach (var l in Parent.Layers.Where(x => x != this))
                {
                    l.SetModelWorld(scaleMod, transMod);
                }
                // The parent is re-placed after its children because its own placement reads its
                // base pattern layer.
                Parent.SetModelWorld();

                Parent.SetSelfAndDescendantsCombinedWorld();
            }
            else
            {
                SetSelfAndDescendantsCombinedWorld();
            }
        }

        private void VisRender(MethodVisualisationPoint vis, ODEModelInstance m1, ODEModelInstance m2, Vector3 p1, Vector3 p2)
        {
        }
        public abstract LinkedModelContext CreateLinkedModelContext();

        public abstract void CreateBModel(SRTMatrix parentWorld, ComposeOptions parentOptions, bool csgEnabled, bool physicsOn, VisualisationContainer vc);
        public abstract void CreateUVMeshes(bool uvIsAvailable, VisualisationContainer vc = null);

        public abstract void BubbleUpUpdateCSGMeshSplitFaceMaterials();
        public abstract void BubbleUpReverseInterpolateSplitFaceTexCoords();

        /// <param name="scaleMod">Applied in target layer space</param>
        /// <param name="transMod">Applied in target parent space</param>
        public abstract void SetModelWorld(Nullable<Vector3> scaleMod = null, Nullable<Vector3> transMod = null);
        public abstract void UpdateWorldFromBlocks();
        public abstract void CreateRenderMeshes();
        public abstract void RecreatePhysicsIfExist(SRTMatrix deltaWorld);

        public abstract void CreateGeometry(ComposeOptions parentOptions);

        #region Members

        public void AddMember(IGCFreeMember member)
        {
            Members.Add(member);
            member.Owner = this;
        }

        /// <summary>
        /// Frees and clears this layer's members in insertion order, then recurses into every
        /// child, marking each layer as disposed.
        /// </summary>
        public virtual void FreeMembers()
        {
            for (int i = 0; i < Members.Count; i++)
            {
                Members[i].Free();
            }
            Members.Clear();

            foreach (var l in Layers)
                l.FreeMembers();

            IsDisposed = true;
        }

        /// <summary>
        /// A null member is ignored; a non-null member is freed even if it is not in this layer's
        /// list.
        /// </summary>
        public void FreeMember(IGCFreeMember member)
        {
            if (member != null)
            {
                member.Free();
                Members.Remove(member);
            }
        }
        #endregion

        #region IDisposable Support
        /// <summary>
        /// The finalizer frees only when members remain.
        /// </summary>
        ~ComposeRuntimeLayer()
        {
            if (Members != null && Members.Count > 0)
            {
                  FreeMembers();
            }
        }

        public void Dispose()
        {
            FreeMembers();
        }
        #endregion
    }
}
