/*
 * Runs batches of block edits as undoable transactions and keeps the per-tree workspace wrappers
 * used during a batch. CommitTransaction nests: only the outermost call creates and pushes a
 * transaction, and on exit it saves and drops every cached workspace. Inner calls share that
 * transaction. Workspace order is also fixed here, so that a moved block's workspace never comes
 * before the workspace that defines a variable it uses. The index changes are recorded for undo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CodeModel.Blockly.Models;

namespace CodeModel.Blockly.Virtual {
    public class VirtualBlockManager {
        /// <summary>
        /// Undo history. The newest transaction is on top.
        /// </summary>
        public readonly Stack<VirtualBlockTransaction> Transactions;
        /// <summary>
        /// Cache of one wrapper per tree, filled lazily by GetWorkspace and cleared when the
        /// outermost transaction ends.
        /// </summary>
        public readonly Dictionary<BlocklyTree, VirtualBlockWorkspace> Workspaces;
        /// <summary>
        /// Non-null only while an outermost CommitTransaction is running.
        /// </summary>
        public VirtualBlockTransaction CurrentTransaction;

        public VirtualBlockManager() {
            Transactions = new Stack<VirtualBlockTransaction>();
            Workspaces = new Dictionary<BlocklyTree, VirtualBlockWorkspace>();
        }
        public VirtualBlockWorkspace GetWorkspace(BlocklyTree tree) {
            if (!Workspaces.TryGetValue(tree, out VirtualBlockWorkspace workspace)) {
                workspace = new VirtualBlockWorkspace(this, tree);
                Workspaces.Add(tree, workspace);
            }
            return workspace;
        }
        /// <summary>
        /// Blockly events are switched off while the action runs. The inner finally clears the
        /// workspace cache even if saving throws, so the next outermost call starts with fresh
        /// wrappers.
        /// </summary>
        public void CommitTransaction(Action transactionAction) {
            bool wasFirst = CurrentTransaction == null;
            if (wasFirst) {
                CurrentTransaction = new VirtualBlockTransaction();
                Transactions.Push(CurrentTransaction);
            }
            try {
                BProject.OnChangeObj.BlocklyEventsDisableWhile(() => {
                    transactionAction.Invoke();
                });
            } finally {
                if (wasFirst) {
                    CurrentTransaction = null;
                    try {
                        SaveOpenWorkspaces();
                    } finally {
                        Workspaces.Clear();
                    }
                }
            }
        }
        public void UndoLastTransaction() {
            if (Transactions.Count == 0) { return; }
            var transaction = Transactions.Pop();
            transaction.Undo();
        }

        /// <summary>
        /// Collects the trees of variables used by movedBlock or its descendants that sit later in
        /// master order than movedBlock's tree. Each is moved up to that tree's index and checked
        /// the same way for its own dependencies. It returns false when a dependency leads back to
        /// a tree already moved in this pass. It records into CurrentTransaction, so it expects to
        /// run inside CommitTransaction.
        /// </summary>
        public bool MoveWorkspacesIfNeededSoVariablesExistInCorrectOrder(BlocklyBlock movedBlock, HashSet<BlocklyTree> movedTrees = null) {
            var currentIndexOfBlock = movedBlock.Tree.currentMasterIndex;
            bool isOuterCall = false;
            if (movedTrees == null) {
                movedTrees = new HashSet<BlocklyTree>();
                isOuterCall = true;
            }
            List<BlocklyTree> treesToMove = new List<BlocklyTree>();
            foreach (var block in movedBlock.SelfAndDescendants) {
                if (block.Variables != null) {
                    foreach (var variable in block.Variables) {
                        if (variable != null && variable.Value.Tree.currentMasterIndex > currentIndexOfBlock &&
                            !treesToMove.Contains(variable.Value.Tree)) {
                            if (movedTrees.Contains(variable.Value.Tree)) {
                                return false; // we have a circular reference that we can't resolve
                            }
                            treesToMove.Add(variable.Value.Tree);
                        }
                    }
                }
            }
            if (treesToMove.Count == 0) {
                return true;
            }
            // Trees are moved from the highest index down, and each original index is pushed for
            // undo before the move.
            foreach (var tree in treesToMove.OrderByDescending(t => t.currentMasterIndex)) {
                if (movedTrees.Contains(tree)) {
                    continue;
                }
                var item = (FileFolderTreeview.Models.FileFolderTreeviewItem)tree.Master.GetItemFor(tree);
                CurrentTransaction.AddWorkspaceIndex(item, tree.currentMasterIndex);

                BProject.Instance.MoveWorkspaceTo(item, movedBlock.Tree.currentMasterIndex);
                movedTrees.Add(tree); // important to add this before we check the descendants for dependences, so we don't get a circular reference
                foreach (var block in tree.RootBlocks) {
                    if (!MoveWorkspacesIfNeededSoVariablesExistInCorrectOrder(block, movedTrees)) {
                        return false;
                    }
                }
            }

            // Only the top-level call refreshes the UI, once after all recursive moves are done.
            if (isOuterCall) {
                BProject.Instance.UIRefreshWorkspaceTree();
            }
            return true;
        }

        public void SaveOpenWorkspaces() {
            foreach (var pair in Workspaces) {
                pair.Value.SaveWorkspaceToFile();
            }
        }
    }
}
