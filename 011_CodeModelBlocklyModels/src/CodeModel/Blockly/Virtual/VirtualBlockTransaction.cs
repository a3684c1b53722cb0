/*
 * Records what a block-edit batch changed so that it can be undone. The first time a workspace is
 * added, its XML is snapshotted per timeline item, and workspace indices are pushed before each
 * move. Undo restores every snapshot, rebuilds and swaps the trees, then puts the workspaces back
 * at their old indices. Finally it marks the project dirty from the lowest index touched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FileFolderTreeview.Models;
using CodeModel.Blockly.Models;

namespace CodeModel.Blockly.Virtual {
    public class VirtualBlockTransaction {
        public readonly Dictionary<TimelineItem, string> OriginalPathXmls;
        public readonly Stack<Tuple<FileFolderTreeviewItem, int>> OriginalWorkspaceIndices;

        public VirtualBlockTransaction() {
            OriginalPathXmls = new Dictionary<TimelineItem, string>();
            OriginalWorkspaceIndices = new Stack<Tuple<FileFolderTreeviewItem, int>>();
        }
        /// <summary>
        /// Only the first snapshot per item is kept, so undo returns to the state before the whole
        /// batch. A live workspace is read through JS, otherwise the stored XML of the item's first
        /// tab is used.
        /// </summary>
        public void Add(VirtualBlockWorkspace workspace) {
            var item = BProject.Instance.Master.GetItemFor(workspace.tree) as TimelineItem;
            if (OriginalPathXmls.ContainsKey(item)) {
                return;
            }
            if (workspace.IsActiveWorkspace) {
                OriginalPathXmls.Add(item, workspace.JS_GetXml());
            }
            else {
                OriginalPathXmls.Add(item, item.TabItems[0].Xml);
            }
        }
        public void AddWorkspaceIndex(FileFolderTreeviewItem item, int index) {
            OriginalWorkspaceIndices.Push(new Tuple<FileFolderTreeviewItem, int>(item, index));
        }
        /// <summary>
        /// Tracks the lowest master index touched, starting at int.MaxValue. Example: restored
        /// trees at 4 and 6 and a move back to index 2 give 2 as the dirty point.
        /// </summary>
        public void Undo() {
            int lowestPointChanged = int.MaxValue;
            foreach (var pair in OriginalPathXmls) {
                var originalItem = pair.Key;
                var originalXml = pair.Value;
                originalItem.TabItems[0].SetXmlAndRemoveWindowsLinebreaks(originalXml);
                originalItem.Save(true);

                var oldTree = originalItem.Tree;
                // The tree is rebuilt from the restored XML. The old tree is replaced in the
                // master and marked dead.
                var newTree = originalItem.RecreateTree();
                BProject.Instance.Master.ReplaceTree(oldTree, newTree);

                oldTree.IsAlive = false;
                if (newTree == BProject.Instance.Master.SelectedTree) {
                    BProject.Instance.UIRefreshJSWorkspace();
                }
                lowestPointChanged = Math.Min(lowestPointChanged, originalItem.Tree.currentMasterIndex);
            }

            // A Stack enumerates from the most recent push, so the last move is reversed first.
            foreach (var info in OriginalWorkspaceIndices) {
                BProject.Instance.MoveWorkspaceTo(info.Item1, info.Item2);
                lowestPointChanged = Math.Min(lowestPointChanged, info.Item2);
            }
            BProject.Instance.Master.SetIsDirtyPoint(lowestPointChanged, 0);
            BProject.UserSelection.SetAllSelectedDirty();
        }
    }
}
