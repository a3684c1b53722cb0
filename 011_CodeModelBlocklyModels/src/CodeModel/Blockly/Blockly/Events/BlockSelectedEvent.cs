/*
 * Reacts to a Blockly selection. When the new value is empty, it clears the non-locked 3D view
 * items, but only if the event has no group. Otherwise it looks up the selected block id in the
 * tree and passes the block to TrySelectBlock. TrySelectBlock routes the block by type to the
 * matching user-selection setter and reports whether that type was handled. If the block is not
 * handled and has a previous sibling, its RootParentSibling gets a second try.
 */
using CodeModel.Blockly.Models;

namespace CodeModel.Blockly.Blockly.Events
{
public class BlockSelectedEvent : BlocklyEvent
{
	private BlocklyEventsUI eventData;

	public BlockSelectedEvent(BrowserNativeHandler obj, BlocklyEventsUI eventData)
	{
		this.obj = obj;
		this.eventData = eventData;
	}
	
	public override void InvokeChange()
	{
		if (string.IsNullOrEmpty(eventData.newValue))
		{
			if (string.IsNullOrEmpty(eventData.group))
			{
				// selected is the root workspace block
				BProject.Instance.UIDispatchClearNonLockedItemsFrom3dView();
			}
			return;
		}

		var block = Tree.TryFindBlock(eventData.newValue);
		if (block == null)
		{
			return;
		}
		if (TrySelectBlock(block))
		{
			return;
		}

		if (block.PrevSibling == null)
		{
			return;
		}

		TrySelectBlock(block.RootParentSibling);
	}

	private bool TrySelectBlock(BlocklyBlock block)
	{
		if (block is UVLayoutBlock)
		{
			if (BProject.ViewUserUVSelection)
			{
				if (BProject.UserSelection.SelectedUVBlock != block)
				{
					BProject.UserSelection.SetSelectedUVBlock(block as UVLayoutBlock);
				}
			}
			return true;
		}

		if (block is AnimPoseBlock)
		{
			if (BProject.ViewUserAnimSelection)
			{
				BProject.UserSelection.SetSelectedAnimPose(block as AnimPoseBlock);
			}
			return true;
		}

		if (block is AnimClipVar)
		{
			if (BProject.ViewUserAnimSelection)
			{
				BProject.UserSelection.SetSelectedAnimClip(block as AnimClipVar);
			}
			return true;
		}

		// The rotate axis is recorded but reported as unhandled, so InvokeChange still falls back
		// to the root parent sibling.
		if (block is PoseRotateAxis)
		{
			BProject.UserSelection.SetSelectedAnimRotateAxis(block as PoseRotateAxis);
			return false;
		}

		if (BProject.ViewUserModelSelection)
		{
			if (block is PatternExtrudeProcessVarBlock)
			{
				BProject.UserSelection.SetSelectedModel(block as PatternExtrudeProcessVarBlock);
				return true;
			}
			else if (block is ComposeVarBlock)
			{
				BProject.UserSelection.SetSelectedModel(block as ComposeVarBlock);
				return true;
			}
		}
		else
		{
			// Physics blocks are recorded only while the model selection view is off, and they
			// also return false so the fallback can run.
			if (block is PhysicsAddToBoneBlock)
			{
				BProject.UserSelection.SetSelectedPhysicsBlock(block as PhysicsAddToBoneBlock);
				return false;
			}

		}

		return false;
	}
}
}
