/*
 * Wraps a Blockly block so that edits reach three places together: the workspace document, the
 * in-memory block model and the compose layer tree. Each edit goes through the workspace's JS_
 * calls when it is the active workspace and through its XML_ calls otherwise, then mirrors the
 * change into the BlocklyBlock and, where the block has one, its ComposeRuntimeLayer. The layer
 * and parentLayer fields must stay in step with the block's sibling chain. Moves across workspaces
 * go through removal as XML and re-insertion, after which workspace and tree references are
 * rebound.
 */
using System;
using System.Linq;
using CodeModel.Blockly.Models;
using CodeModel.Blockly.Models.Compose;

namespace CodeModel.Blockly.Virtual {
    public class VirtualBlock {
        public VirtualBlockWorkspace workspace;
        public readonly BlocklyBlock block;
        public ComposeRuntimeLayer layer;
        public ComposeRuntimeLayer parentLayer;
        /// <summary>
        /// Position of this block's layer in its parent's list. It needs parentLayer to be set and
        /// gives -1 when layer is not in that list.
        /// </summary>
        public int LayerIndex => parentLayer.Layers.IndexOf(layer);
        /// <summary>
        /// Index just after this layer, or -1 if the layer is not in the parent's list, so the -1
        /// is not turned into 0.
        /// </summary>
        public int LayerIndexPlusOne { get { int ret = parentLayer.Layers.IndexOf(layer); return ret == -1 ? -1 : (ret + 1); } }
        public VirtualBlock PrevSibling {
            get {
                var sibling = block.PrevSibling;
                ComposeRuntimeLayer siblingLayer = null;
                if (parentLayer != null) {
                    var index = this.LayerIndex;
                    // The sibling layer is taken from the parent's list only if the layer just
                    // before ours belongs to the sibling block. Otherwise the returned wrapper has
                    // no layer, since that block is not a layer.
                    if (index > 0) {
                        siblingLayer = parentLayer.Layers[index - 1];
                        if (siblingLayer.Block != sibling) {
                            siblingLayer = null;
                        }
                    }
                }
                // The sibling may be null on the first block, which gives a wrapper around a null
                // block.
                return new VirtualBlock(workspace, sibling, siblingLayer, parentLayer);
            }
        }
        public VirtualBlock FirstSibling {
            get {
                var p = block;
                if (p == null) {
                    return this;
                }
                // Walks the model's linked list back to its head. The layer list is checked
                // separately, because not every block in the chain owns a layer.
                while (p.PrevSibling != null) {
                    p = p.PrevSibling;
                }
                ComposeRuntimeLayer firstSiblingLayer = null;
                if (parentLayer != null) {
                    firstSiblingLayer = parentLayer.Layers[0];
                    if (firstSiblingLayer == layer) {
                        return this; // the selected layer is the first on its hierarchy
                    }
                    if (firstSiblingLayer.Block != p) {
                        firstSiblingLayer = null; // block is not an actual layer
                    }
                }
                return new VirtualBlock(workspace, p, firstSiblingLayer, parentLayer);
            }
        }
        public VirtualBlock LastSibling {
            get {
                var p = block;
                if (p == null) {
                    return this;
                }
                // Same walk as FirstSibling, forward to the tail of the chain.
                while (p.NextSibling != null) {
                    p = p.NextSibling;
                }
                ComposeRuntimeLayer lastSiblingLayer = null;
                if (parentLayer != null) {
                    lastSiblingLayer = parentLayer.Layers.Last();
                    if (lastSiblingLayer == layer) {
                        return this; // the selected layer is the last on its hierarchy
                    }
                    if (lastSiblingLayer.Block != p) {
                        lastSiblingLayer = null; // block is not an actual layer
                    }
                }
                return new VirtualBlock(workspace, p, lastSiblingLayer, parentLayer);
            }
        }
        public VirtualBlock(VirtualBlockWorkspace workspace, BlocklyBlock block, ComposeRuntimeLayer layer, ComposeRuntimeLayer parentLayer = null) {
            this.workspace = workspace;
            this.block = block;
            this.layer = layer;
            this.parentLayer = parentLayer;
        }

        public VirtualBlock AddNextBlock(string jsName) {
            return workspace.CreateAndAddBlock(jsName, null, this);
        }
        /// <summary>
        /// Moves this block, and the blocks it carries, so that it follows newPrevSibling, which
        /// may be in another workspace. Only when both workspaces are active can the block be
        /// re-attached in place. Otherwise it is removed as XML and re-added on the other side, and
        /// this wrapper is rebound to the target workspace.
        /// </summary>
        public void ReAttachTo(VirtualBlock newPrevSibling) {
            var masterWorkspace = this.workspace;
            if (masterWorkspace.IsActiveWorkspace) {
                if (newPrevSibling.workspace.IsActiveWorkspace) {
                    masterWorkspace.JS_ReAttachBlock(this, newPrevSibling);
                }
                else {
                    var xml = masterWorkspace.JS_RemoveBlock(this, true);
                    newPrevSibling.workspace.XML_AddBlockXml(xml, newPrevSibling, true, masterWorkspace);
                    UpdateWorkspaceAndTree(newPrevSibling.workspace);
                }
            }
            else {
                if (newPrevSibling.workspace.IsActiveWorkspace) {
                    var xml = masterWorkspace.XML_RemoveBlock(this, true, true);
                    newPrevSibling.workspace.JS_AddBlockXml(xml, newPrevSibling, masterWorkspace);
                    UpdateWorkspaceAndTree(newPrevSibling.workspace);
                }
                else {
                    var xml = masterWorkspace.XML_RemoveBlock(this, true, true);
                    newPrevSibling.workspace.XML_AddBlockXml(xml, newPrevSibling, true, masterWorkspace);
                    UpdateWorkspaceAndTree(newPrevSibling.workspace);
                }
            }
            // The model chain is relinked after the workspace edit, whichever branch ran.
            newPrevSibling.Block_AddNextBlock(this);
            int insertIndex = newPrevSibling.LayerIndexPlusOne;
            // RemoveFromParent runs before the insert, so an earlier layer in the same parent
            // shifts the target index down by one. Example: layers [A, B, C], moving B after C
            // gives insertIndex 3. B's index 1 is below 3, so insertIndex becomes 2. After B is
            // removed the list is [A, C], and inserting at 2 gives [A, C, B].
            if (layer != null && newPrevSibling.parentLayer == parentLayer && insertIndex > 0 && LayerIndex != -1 && LayerIndex < insertIndex) {
                insertIndex--;
            }
            this.Runtime_ChangeParentLayer(newPrevSibling.parentLayer, insertIndex);
            // The move can place the block before the workspace that defines a variable it uses,
            // so the workspace order is checked again here.
            workspace.manager.MoveWorkspacesIfNeededSoVariablesExistInCorrectOrder(block);
        }

        /// <summary>
        /// Creates a block in the named value input, through JS or XML depending on the workspace,
        /// then records it in the model as that input's child.
        /// </summary>
        public VirtualBlock AddNewInput(string jsInputName, string jsBlockName, bool deleteExisting = false) {
            VirtualBlock ret = null;
            if (workspace.IsActiveWorkspace) {
                ret = workspace.JS_CreateAndAddNewInputBlock(this, jsInputName, jsBlockName, deleteExisting);
            }
            else {
                ret = workspace.XML_CreateAndAddNewInputBlock(this, jsInputName, jsBlockName, deleteExisting);
            }
            this.block?.AddValueChild(jsInputName, ret.block);
            return ret;
        }
        /// <summary>
        /// The wrapper returned has no layer or parentLayer, so layer-aware members such as
        /// LayerIndex cannot be used on it.
        /// </summary>
        public VirtualBlock GetInput(string jsInputName) {
            var child = block.Child(jsInputName);
            if (child == null) {
                return null;
            }
            var childBlock = (child as BlocklyValue).ActiveBlock;
            return new VirtualBlock(workspace, childBlock, null, null);
        }
        /// <summary>
        /// Moves this block into the named input of newParent. It first detaches the block from the
        /// value input that currently holds it in the model, then moves it in the workspace
        /// documents. Values are recalculated before the block is attached to the new parent's
        /// model.
        /// </summary>
        public void ReAttachToInput(VirtualBlock newParent, string jsInputName) {
            var masterWorkspace = this.workspace;
            block.Parent.BlockSelfOrParent.RemoveValueChild(((BlocklyValue)block.Parent).Name);
            if (workspace.IsActiveWorkspace) {
                if (newParent.workspace.IsActiveWorkspace) {
                    masterWorkspace.JS_ReAttachInputBlock(this, newParent, jsInputName);
                }
                else {
                    var xml = masterWorkspace.JS_RemoveBlock(this, false);
                    newParent.workspace.XML_AddInputBlockXml(xml, newParent, jsInputName, masterWorkspace);
                    UpdateWorkspaceAndTree(newParent.workspace);
                }
            }
            else {
                if (newParent.workspace.IsActiveWorkspace) {
                    var xml = masterWorkspace.XML_RemoveBlock(this, false, false);
                    newParent.workspace.JS_AddInputBlockXml(xml, newParent, jsInputName, masterWorkspace);
                    UpdateWorkspaceAndTree(newParent.workspace);
                }
                else {
                    var xml = masterWorkspace.XML_RemoveBlock(this, false, false);
                    newParent.workspace.XML_AddInputBlockXml(xml, newParent, jsInputName, masterWorkspace);
                    UpdateWorkspaceAndTree(newParent.workspace);
                }
            }
            workspace.manager.MoveWorkspacesIfNeededSoVariablesExistInCorrectOrder(block);
            block.TryCalculateValues();
            newParent.block.AddValueChild(jsInputName, block);
        }

        public string GetField(string jsFieldName) {
            if (workspace.IsActiveWorkspace) {
                return workspace.JS_GetField(this, jsFieldName);
            }
            else {
                return workspace.XML_GetField(this, jsFieldName);
            }
        }
        /// <summary>
        /// The workspace is written first, then the same value goes into the model field, and
        /// derived values are recalculated.
        /// </summary>
        public void SetField(string jsFieldName, string value) {
            if (workspace.IsActiveWorkspace) {
                workspace.JS_SetField(this, jsFieldName, value);
            }
            else {
                workspace.XML_SetField(this, jsFieldName, value);
            }
            (block.Child(jsFieldName) as BlocklyField).Value = value;
            block.TryCalculateValues();
        }
        /// <summary>
        /// The JS path uses a dedicated variable-name call. The XML path writes the name as a plain
        /// field value.
        /// </summary>
        public void SetVariableNameField(string jsFieldName, string newVarName) {
            if (workspace.IsActiveWorkspace) {
                workspace.JS_SetVariableNameField(this, jsFieldName, newVarName);
            }
            else {
                workspace.XML_SetField(this, jsFieldName, newVarName);
            }
            (block.Child(jsFieldName) as BlocklyField).Value = newVarName;
            block.TryCalculateValues();
        }

        /// <summary>
        /// Rebinds this wrapper and every block in its subtree to the target workspace's tree after
        /// a cross-workspace move.
        /// </summary>
        private void UpdateWorkspaceAndTree(VirtualBlockWorkspace newWorkspace) {
            this.workspace = newWorkspace;
            foreach (var desc in block.AllSelfAndDescendants) {
                desc.Tree = newWorkspace.tree;
            }
        }

        /// <summary>
        /// Model-only link: the child is detached from its current chain before being spliced in
        /// after this block.
        /// </summary>
        public void Block_AddNextBlock(VirtualBlock childBlock) {
            childBlock.block.RemoveFromBlocksLL(true); // so I don't get the next.prev warning
            block.InsertBLockLLNext(childBlock.block);
        }
        public void Block_RemoveBlock() {
            if (workspace.IsActiveWorkspace) {
                workspace.JS_RemoveBlock(this, false);
            }
            else {
                // The third argument tells the XML removal whether the block has a previous
                // sibling.
                workspace.XML_RemoveBlock(this, false, block.PrevSibling != null);
            }
        }

        /// <summary>
        /// Builds a runtime layer only for ComposeLayerBlock blocks. The new layer is placed right
        /// after the layer of the previous sibling block, or at index -1 when no such layer exists.
        /// </summary>
        public void Runtime_CreateLayer(bool createChildren = true) {
            if (block is ComposeLayerBlock) {
                layer = ComposeRuntimeLayer.CreateLayer(block as ComposeLayerBlock, null, createChildren);
                if (layer != null && parentLayer != null) {
                    var prevLayer = parentLayer.Layers.FirstOrDefault(l => l.Block == block.PrevSibling);
                    int prevIndex = prevLayer == null ? -1 : parentLayer.Layers.IndexOf(prevLayer);
                    parentLayer.AddLayer(layer, prevIndex == -1 ? -1 : prevIndex + 1);
                }
            }
        }
        /// <summary>
        /// Moves the layer, if there is one, to newParent at insertIndex. parentLayer is updated
        /// even when this block has no layer.
        /// </summary>
        public void Runtime_ChangeParentLayer(ComposeRuntimeLayer newParent, int insertIndex) {
            if (layer != null) {
                layer.RemoveFromParent();
                newParent?.AddLayer(layer, insertIndex);
            }
            parentLayer = newParent;
        }
        /// <summary>
        /// Sets the position in the model and writes x and y onto the block's XML node. This path
        /// does not check whether the workspace is active.
        /// </summary>
        public void Runtime_XML_SetPosition(Microsoft.Xna.Framework.Vector2 position) {
            this.block.Position = position;
            var node = this.workspace.XML_GetNodeById(block.Id);
            workspace.XML_AddOrUpdateAttribute(node, "x", position.X.ToString());
            workspace.XML_AddOrUpdateAttribute(node, "y", position.Y.ToString());
        }
    }
}
