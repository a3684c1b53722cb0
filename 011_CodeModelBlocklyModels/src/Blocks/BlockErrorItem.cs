/*
 * Records one block error. The constructor captures the tree index and execution index from the
 * block, using 0 for both when there is no block. Match compares tree, block, type and message,
 * and ignores resolution and tag. Workspace looks its name up in the current project on each read.
 */
using System;
using System.Linq;

namespace CodeModel.Blockly.Models.Blocks
{
    public class BlockErrorItem
    {
        public int TreeIndex { get; set; }
        public BlocklyBlock Block { get; set; }
        public int BlockIndex { get; set; }

        public BlockErrorType Type { get; set; }
        public String ErrorMessage { get; set; }
        public String Resolution { get; set; }
        public object Tag { get; set; }
        public string Workspace {
            get
            {
                var project = BProject.Instance;
                if (project == null) return null;
                return project.project.Root.Children.ElementAtOrDefault(TreeIndex)?.Name ;
            }
        }

        public BlockErrorItem(BlocklyBlock block, BlockErrorType type, string errorMessage, string resolution = null, object tag = null)
        {
            // A null block gives tree index 0, so Workspace then returns the name of the project
            // root's first child.
            TreeIndex = block?.Tree.currentMasterIndex ?? 0;
            Block = block;
            BlockIndex = block?.RootSibling.ExecutionIndex ?? 0;
            Type = type;
            ErrorMessage = errorMessage;
            Resolution = resolution;
            Tag = tag;
        }

        public bool Match(BlockErrorItem item)
        {
            return TreeIndex == item.TreeIndex && Block == item.Block && Type == item.Type && ErrorMessage == item.ErrorMessage;
        }
    }
}
