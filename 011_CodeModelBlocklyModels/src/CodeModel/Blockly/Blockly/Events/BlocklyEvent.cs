using System.Linq;
using System.Xml;
using CodeModel.Blockly.Models;
using CodeModel.Blockly.Models.Compose;

namespace CodeModel.Blockly.Blockly.Events
{
    /// <summary>
    /// An edit made in the Blockly editor, queued on the selected tree and applied to it on the
    /// evaluation thread (BlocklyMasterTree.ProcessBlockQueue).
    /// </summary>
    public abstract class BlocklyEvent
    {
        public BrowserNativeHandler obj;

        /// <summary>
        /// The tree shown in the editor when the edit was made.
        /// </summary>
        public BlocklyTree Tree = BProject.Instance?.Master?.SelectedTree;

        protected static ComposeRuntimeLayer RootLayer => BProject.UserSelection?.rootLayer;

        public abstract void InvokeChange();

        /// <summary>
        /// An edit the block's interactive hook did not apply to the 3D view in place: the tree is
        /// evaluated again from the block's root, without the root's old errors.
        /// </summary>
        protected void Recalculate(BlocklyBase changed)
        {
            BProject.Instance.DispatchRemoveErrorsOnBlockOrChildren(changed.BlockSelfOrParent.RootParentSibling);
            Tree.PropagateIsDirty(changed);
        }
    }

    /// <summary>
    /// A new block (with what it holds) dropped on the workspace.
    /// </summary>
    public class CreateBlockEvent : BlocklyEvent
    {
        private readonly BlocklyEventsCreate eventData;

        public CreateBlockEvent(BrowserNativeHandler obj, BlocklyEventsCreate eventData)
        {
            this.obj = obj;
            this.eventData = eventData;
        }

        public override void InvokeChange()
        {
            var document = new XmlDocument();
            document.LoadXml(eventData.xml);
            var block = BlocklyTree.CreateBlockFrom(document.DocumentElement, null, null, Tree);
            Tree.AddRootBlock(block);
            Tree.OrderRootBlocksByXYPosition(true);
            if (!block.InteractiveOnCreate(RootLayer))
            {
                Recalculate(block);
            }
        }
    }

    /// <summary>
    /// A block deleted with what it holds and the blocks after it.
    /// </summary>
    public class DeleteBlockEvent : BlocklyEvent
    {
        private readonly BlocklyEventsDelete eventData;

        public DeleteBlockEvent(BrowserNativeHandler obj, BlocklyEventsDelete eventData)
        {
            this.obj = obj;
            this.eventData = eventData;
        }

        public override void InvokeChange()
        {
            var block = Tree.TryFindBlock(eventData.blockId);
            if (block == null)
            {
                return;
            }

            var oldParent = block.Parent;
            var oldPrev = block.PrevSibling;
            BProject.Instance.DispatchRemoveErrorsOnBlockOrChildren(block);
            if (oldParent is BlocklyValue)
            {
                block.RemoveFromParent();
            }
            else
            {
                // A root block dirties the tree from its place as it leaves.
                block.RemoveFromBlocksLL(false);
            }

            var remaining = (BlocklyBase)oldPrev ?? oldParent;
            if (!block.InteractiveOnRemoveFromParent(RootLayer, oldParent) && remaining != null)
            {
                Recalculate(remaining);
            }
        }
    }

    /// <summary>
    /// A field of a block given a new value.
    /// </summary>
    public class ChangeBlockFieldValueEvent : BlocklyEvent
    {
        private readonly BlocklyEventsChange eventData;

        public ChangeBlockFieldValueEvent(BrowserNativeHandler obj, BlocklyEventsChange eventData)
        {
            this.obj = obj;
            this.eventData = eventData;
        }

        public override void InvokeChange()
        {
            var block = Tree.TryFindBlock(eventData.blockId);
            if (!(block?.Child(eventData.name) is BlocklyField field))
            {
                return;
            }

            field.Value = eventData.newValue;
            if (!block.InteractiveOnFieldChange(RootLayer))
            {
                Recalculate(block);
            }
        }
    }

    /// <summary>
    /// A block (with the blocks after it) moved: onto a parent's input, after another block, or
    /// onto the workspace at a new position.
    /// </summary>
    public class BlockMovedEvent : BlocklyEvent
    {
        private readonly BlocklyEventsMove eventData;

        public BlockMovedEvent(BrowserNativeHandler obj, BlocklyEventsMove eventData)
        {
            this.obj = obj;
            this.eventData = eventData;
        }

        public override void InvokeChange()
        {
            var block = Tree.TryFindBlock(eventData.blockId);
            if (block == null)
            {
                return;
            }

            // Off its old place: an input, the chain it was in, or the workspace.
            var oldParent = block.Parent;
            var oldPrev = block.PrevSibling;
            if (oldParent is BlocklyValue)
            {
                block.RemoveFromParent();
            }
            else
            {
                block.RemoveFromBlocksLL(false);
            }

            var handled = oldParent == null && oldPrev == null || block.InteractiveOnRemoveFromParent(RootLayer, oldParent);
            if (!handled)
            {
                Recalculate((BlocklyBase)oldPrev ?? oldParent);
            }

            // Onto its new place.
            var newParent = eventData.newParentId == null ? null : Tree.TryFindBlock(eventData.newParentId);
            if (newParent == null)
            {
                if (eventData.newCoordinate != null)
                {
                    block.Position = eventData.newCoordinateVec2;
                }

                block.Parent = null;
                Tree.AddRootBlock(block);
                Tree.OrderRootBlocksByXYPosition(true);
                return;
            }

            if (eventData.newInputName != null)
            {
                newParent.AddValueChild(eventData.newInputName, block);
                handled = block.InteractiveOnAddToInput(RootLayer);
            }
            else
            {
                newParent.InsertBLockLLNext(block);
                // Blocks of one chain share their parent.
                for (var sibling = block; sibling != null; sibling = sibling.NextSibling)
                {
                    sibling.Parent = newParent.Parent;
                }

                handled = block.InteractiveOnAddToPrevSibling(RootLayer) && block.InteractiveOnAddToParent(RootLayer);
            }

            Tree.OrderRootBlocksByXYPosition(true);
            if (!handled)
            {
                Recalculate(block);
            }
        }
    }
}
