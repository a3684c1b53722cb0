/*
 * Base for transform blocks that keeps an enclosing ComposeLayerBlock informed when a transform
 * changes. Each editor hook calls that layer block's OnBlockTransformUpdated with the root runtime
 * layer: being added to an input or parent, removal, and a field change. Removal uses the old
 * parent because the block is no longer attached to it. Creation alone needs no update. The "rhs"
 * input is the right-hand connection used to chain further transforms.
 */
using CodeModel.Blockly.Models.Blocks;
using CodeModel.Blockly.Models.Compose;
using Microsoft.Xna.Framework;
using SandboxLib;
using System.Xml;

namespace CodeModel.Blockly.Models
{
    public abstract class TransformBaseBlock : BlocklyBlock, IHasRightConnection
    {
        public TransformBaseBlock(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node, int varCount = 0)
            : base(tree, parent, prevSibling, node, varCount)
        {
        }

        public override bool InteractiveOnCreate(ComposeRuntimeLayer rootLayer)
        {
            return true;
        }

        public override bool InteractiveOnAddToInput(ComposeRuntimeLayer rootLayer)
        {
            return OnBlockTransformUpdated(rootLayer, Parent);
        }

        public override bool InteractiveOnAddToParent(ComposeRuntimeLayer rootLayer)
        {
            return OnBlockTransformUpdated(rootLayer, Parent);
        }

        public override bool InteractiveOnRemoveFromParent(ComposeRuntimeLayer rootLayer, BlocklyBase oldParent)
        {
            return OnBlockTransformUpdated(rootLayer, oldParent);
        }

        public override bool InteractiveOnFieldChange(ComposeRuntimeLayer rootLayer)
        {
            return OnBlockTransformUpdated(rootLayer, Parent);
        }

        bool OnBlockTransformUpdated(ComposeRuntimeLayer rootLayer, BlocklyBase parent)
        {
            // A detached block has no layer to update, which counts as success.
            if (parent == null)
                return true;

            var rootParent = parent.RootParent;
            // Walks to the root so a transform nested several blocks deep still reaches its layer;
            // a root that is not a layer block gives false.
            if (rootParent is ComposeLayerBlock) {
                var layerBlock = rootParent as ComposeLayerBlock;
                if (layerBlock != null)
                    return layerBlock.OnBlockTransformUpdated(rootLayer);
            }

            return false;
        }

        public void InsertRightConnection(BlocklyBlock block)
        {
            InsertValueChild("rhs", block);
        }
    }
}
