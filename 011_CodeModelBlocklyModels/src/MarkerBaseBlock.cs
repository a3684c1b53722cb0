/*
 * Base for marker blocks that routes editor events (added to an input or parent, removed, field
 * changed) to the ComposeLayerBlock at the root of the block's tree. That layer then updates its
 * placement in place. Creation alone does nothing and reports success.
 */
using CodeModel.Blockly.Models.Compose;
using System.Xml;

namespace CodeModel.Blockly.Models
{
    public abstract class MarkerBaseBlock : BlocklyBlock
    {
        public MarkerBaseBlock(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node, int varCount)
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
            // Uses oldParent because, after removal, Parent no longer leads to the layer that the
            // marker has left.
            return OnBlockTransformUpdated(rootLayer, oldParent);
        }

        public override bool InteractiveOnFieldChange(ComposeRuntimeLayer rootLayer)
        {
            return OnBlockTransformUpdated(rootLayer, Parent);
        }

        private bool OnBlockTransformUpdated(ComposeRuntimeLayer rootLayer, BlocklyBase parent)
        {
            // A detached block has no layer to update and counts as handled. A root that is not a
            // ComposeLayerBlock returns false.
            if (parent == null)
                return true;

            var layerBlock = parent.RootParent as ComposeLayerBlock;
            return layerBlock != null && layerBlock.OnBlockTransformUpdated(rootLayer);
        }
    }
}
