/*
 * Gathers the block trees of every tree-container file item under a folder into one ordered list,
 * and reprocesses them on a background task. OnUpdate is meant to be polled. It starts a pass only
 * when user changes are pending or the user selection is dirty, and no earlier pass is still
 * running. It pushes variable names to the browser workspace only once no pass is in flight. A
 * pass drains the selected tree's event queue, updates each tree in list order, then processes the
 * selection's dirty flags. Each tree records its list position in currentMasterIndex, which the
 * replace and remove methods keep current.
 */
using FileFolderTreeview.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CodeModel.Blockly.Models
{
    public class BlocklyMasterTree
    {
        public List<BlocklyTree> Trees { get; set; }
        public int SelectedTreeIndex { get; private set; }
        public BlocklyTree SelectedTree { get; private set; }

        /// <summary>
        /// Enumerates lazily, so the trees and blocks reflect Trees at the moment of iteration
        /// rather than when the property was read.
        /// </summary>
        public IEnumerable<BlocklyBlock> AllRootBlocks
        {
            get
            {
                foreach (var tree in Trees)
                {
                    foreach (var block in tree.RootBlocks)
                    {
                        yield return block;
                    }
                }
            }
        }

        /// <summary>
        /// If no tree is selected, the break never fires and every tree's blocks are yielded.
        /// </summary>
        public IEnumerable<BlocklyBlock> AllRootBlocksUpToSelectedTab
        {
            get
            {
                foreach (var tree in Trees)
                {
                    foreach (var block in tree.RootBlocks)
                    {
                        yield return block;
                    }

                    // The check comes after the inner loop, so the selected tree's own blocks are
                    // included before stopping.
                    if (tree == this.SelectedTree) break;
                }
            }
        }
        /// <summary>
        /// Maps each tree to its owning file item; ReplaceTree moves the entry to the new tree and
        /// RemoveTree deletes it.
        /// </summary>
        public Dictionary<BlocklyTree, ITreesContainerFileItem> TreeItems = new Dictionary<BlocklyTree, ITreesContainerFileItem>();

        public bool PassVarsToJSOnNextUpdate;

        /// <summary>
        /// Starts true, so the first AsyncUpdateIfDirty call launches a processing pass even with
        /// nothing else dirty.
        /// </summary>
        public bool newBlocklyUserChangesNeedProcessing = true;
        public BlocklyBlock LastDirtyBlock;
        public bool FirstTimeLastDirtyBlockSet;


        private BlocklyMasterTree()
        {
            Trees = new List<BlocklyTree>();
        }
        public static BlocklyMasterTree Create(FolderItem rootDir)
        {
            var master = new BlocklyMasterTree();

            // Trees whose item returns null from GetOrCreateTree are skipped.
            var codeModels = rootDir.SelfAndDescendants.OfType<ITreesContainerFileItem>();
            foreach (var codeModel in codeModels)
            {
                BlocklyTree codeModelTimeline = codeModel.GetOrCreateTree();
                if (codeModelTimeline != null)
                    codeModelTimeline.AddToMasterTree(master, codeModel);
            }

            // -1 marks that no tree is selected until SetSelectedTree is called.
            master.SelectedTreeIndex = -1;
            return master;
        }

        public void OnUpdate()
        {
            AsyncUpdateIfDirty();

            //Pass vars to JS on next frame - wait in case master tree currently parsing blocks in background
            if(processBlocklyThread == null || processBlocklyThread.Status == TaskStatus.RanToCompletion)
            {
                // Checked only when no pass exists or the last one ran to completion, so a pass
                // still running, faulted or canceled leaves the flag set.
                if (PassVarsToJSOnNextUpdate)
                {
                    PassVariablesToActiveWorkspace();
                    PassVarsToJSOnNextUpdate = false;
                }
            }
        }

        /// <summary>
        /// Three cases: pending user changes, a dirty selection, or nothing to do. Either of the
        /// first two returns early while a pass is unfinished; otherwise it falls through and
        /// starts a new pass.
        /// </summary>
        public void AsyncUpdateIfDirty()
        {
            if (newBlocklyUserChangesNeedProcessing)
            {
                if (processBlocklyThread != null && !TaskIsComplete(processBlocklyThread))
                {
                    return;
                }
                else
                {
                    // Cleared before the pass starts, so if it is set again while the pass runs, a
                    // later call starts another pass.
                    newBlocklyUserChangesNeedProcessing = false;
                }
            }
            else if (BProject.UserSelection != null && BProject.UserSelection.IsDirty)
            {
                if (processBlocklyThread != null && !TaskIsComplete(processBlocklyThread))
                {
                    return;
                }
            }
            else
            {
                return;
            }

            // The token is checked before each tree update and handed to ProcessDirtyFlags, so
            // cancelling it stops the pass between trees.
            processBlocklyThreadCancelToken = new CancellationTokenSource();
            processBlocklyThread = Task.Factory.StartNew(() =>
            {
                try
                {
                    // Queued events are applied first so the tree updates that follow see their
                    // changes.
                    ProcessBlockQueue();
                    bool treeUpdated;
                    for (int i = 0; i < Trees.Count; i++)
                    {
                        processBlocklyThreadCancelToken.Token.ThrowIfCancellationRequested();
                        Trees[i].Update(out treeUpdated);
                    }

                    BProject.UserSelection?.ProcessDirtyFlags(processBlocklyThreadCancelToken.Token);
                }
                catch (Exception ex)
                {
                    // A cancellation is swallowed and the task still ends normally. Any other
                    // error clears the dirty state so the next poll does not retry at once, then
                    // rethrows, leaving the task Faulted.
                    if (!(ex is OperationCanceledException))
                    {
                        newBlocklyUserChangesNeedProcessing = false;
                        BProject.UserSelection?.SetDirtyAllToFalse();
                        throw;
                    }
                }
            }, processBlocklyThreadCancelToken.Token, TaskCreationOptions.LongRunning,  TaskScheduler.Default);

        }

        private void ProcessBlockQueue()
        {
            // Only the selected tree's queue is drained; queues on other trees stay as they are.
            var currentQueue = SelectedTree?.queuedEvents;
            if (currentQueue == null || currentQueue.Count == 0) return;

            //execute all events in queue, threaded
            Blockly.Events.BlocklyEvent ev;
            // Loops until the queue is empty, so events added while draining are handled in this
            // same pass.
            while (currentQueue.TryDequeue(out ev))
            {
                ev.InvokeChange();
            }
        }

        public bool TaskIsWaitingToStart(Task task)
        {

            return task.Status == TaskStatus.Created || task.Status == TaskStatus.WaitingForActivation || task.Status == TaskStatus.WaitingToRun;
        }
        public bool TaskIsRunning()
        {
            return processBlocklyThread != null && TaskIsRunning(processBlocklyThread);
        }
        public bool TaskIsRunning(Task task)
        {
            return task.Status == TaskStatus.Running || task.Status == TaskStatus.WaitingForChildrenToComplete;
        }
        /// <summary>
        /// Canceled and Faulted count as complete, so a failed pass does not block the next one.
        /// </summary>
        public bool TaskIsComplete(Task task)
        {
            return task.Status == TaskStatus.RanToCompletion || task.Status == TaskStatus.Canceled || task.Status == TaskStatus.Faulted;
        }



        Task processBlocklyThread;
        public CancellationTokenSource processBlocklyThreadCancelToken;

        public void SetSelectedTree(BlocklyTree tree)
        {
            SelectedTree = tree;
            SelectedTreeIndex = Trees.IndexOf(tree);
        }

        /// <summary>
        /// Only ever moves a tree's dirty start earlier: with isDirtyStartIndex 5, blockIndex 3
        /// sets it to 3 while blockIndex 7 is ignored. An out-of-range treeIndex is ignored, and a
        /// negative blockIndex passes the check and is clamped to 0.
        /// </summary>
        public void SetIsDirtyPoint(int treeIndex, int blockIndex = 0)
        {
            if (treeIndex >= Trees.Count || treeIndex < 0 || Trees[treeIndex].isDirtyStartIndex < blockIndex) return;
            if (blockIndex < 0) blockIndex = 0;

            Trees[treeIndex].isDirtyStartIndex = blockIndex;

            BProject.Instance.DispatchRemoveErrorsStartingFrom(treeIndex, blockIndex);

            // Every tree after treeIndex is marked dirty from its first block.
            for (int i = treeIndex + 1; i < Trees.Count; i++)
            {
                Trees[i].isDirtyStartIndex = 0;
            }
        }

        public void ReplaceTree(BlocklyTree oldTree, BlocklyTree newTree)
        {
            // oldTree.currentMasterIndex must be its valid slot in Trees, and oldTree must be a
            // key of TreeItems, or the indexers below throw.
            Trees[oldTree.currentMasterIndex] = newTree;
            newTree.Master = this;
            newTree.currentMasterIndex = oldTree.currentMasterIndex;

            oldTree.Master = null;
            oldTree.currentMasterIndex = -1;
            oldTree.IsAlive = false;

            if (oldTree == SelectedTree) SelectedTree = newTree;

            var codeModel = TreeItems[oldTree];
            TreeItems.Remove(oldTree);
            TreeItems.Add(newTree, codeModel);
        }

        public void RemoveTree(BlocklyTree oldTree)
        {
            // Removing shifts every later tree down one slot, so their stored indices are
            // renumbered afterwards.
            Trees.RemoveAt(oldTree.currentMasterIndex);

            oldTree.Master = null;
            oldTree.currentMasterIndex = -1;
            oldTree.IsAlive = false;

            if (oldTree == SelectedTree) SelectedTree = null;

            TreeItems.Remove(oldTree);

            ResetTreeIndicies();
        }

        public void ResetTreeIndicies()
        {
            for (int i = 0; i < Trees.Count; i++)
            {
                Trees[i].currentMasterIndex = i;
                // Keeps SelectedTreeIndex matching the selected tree's new position after a shift.
                if (Trees[i] == SelectedTree) SelectedTreeIndex = i;
            }
        }

        public ITreesContainerFileItem GetItemFor(BlocklyTree tree)
        {
            ITreesContainerFileItem item = null;
            TreeItems.TryGetValue(tree, out item);
            return item;
        }

        /// <summary>
        /// Searches trees in list order and returns the first non-null value, so an earlier tree
        /// wins when a name appears in several.
        /// </summary>
        public object GetVariable(string variableName)
        {
            foreach (var tree in Trees)
            {
                var variableVal = tree.GetTreeVariable(variableName);

                if (variableVal != null)
                {
                    return variableVal;
                }
            }
            return null;
        }

        /// <summary>
        /// The default set compares by VarName only, so a name found in several trees is listed
        /// once. A set passed in keeps its own comparer.
        /// </summary>
        public HashSet<TreeVariable> GetVariableNames(HashSet<TreeVariable> names = null)
        {
            if (names == null)
                names = new HashSet<TreeVariable>(TreeVariableNameComparer.Instance);

            foreach (var tree in Trees)
            {
                tree.GetAllVariableNames(ref names);
            }
            return names;
        }
        /// <summary>
        /// Tries prefix plus 0, 1, 2… in turn: with prefix "var" and existing var0 and var1, it
        /// returns var2.
        /// </summary>
        public string GetFreeVariableName(string prefix)
        {
            var variables = GetVariableNames();
            var variablesDict = new HashSet<string>(variables.Select(n => n.VarName));

            string freeName = null;
            int num = 0;
            do
            {
                freeName = prefix + num;
                num++;
            }
            while (variablesDict.Contains(freeName));
            return freeName;
        }

        private void PassVariablesToActiveWorkspace()
        {
            var variables = GetVariableNames();
            var variablesJson = JsonConvert.SerializeObject(variables);
            // Backslashes are doubled first, so the backslashes added to escape quotes are not
            // doubled again; the result sits inside a double-quoted JS string literal.
            var varNamesJsonEscaped = variablesJson.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("'", "\\'");

            // The script call is dispatched to the UI thread, since this method runs from the
            // polled update.
            BProject.Instance.UIDispatchAction(() =>
            {
                BProject.OnChangeObj.browser.ExecuteScript(String.Format("setAllTreeVariables({0}, \"{1}\")", SelectedTreeIndex, varNamesJsonEscaped));
            });
        }


        public bool IsDirty
        {
            get
            {
                // True while changes are pending, the selection is dirty, or a pass is still
                // running.
                if (newBlocklyUserChangesNeedProcessing) return true;

                if (BProject.UserSelection != null && BProject.UserSelection.IsDirty) return true;

                if (processBlocklyThread != null && !TaskIsComplete(processBlocklyThread)) return true;
                return false;
            }
        }
    }

    public class TreeVariableNameComparer : IEqualityComparer<TreeVariable>
    {
        public static TreeVariableNameComparer Instance = new TreeVariableNameComparer();

        public bool Equals(TreeVariable x, TreeVariable y)
        {
            // Equality and hashing use VarName alone, so these two stay consistent.
            return x.VarName == y.VarName;
        }

        public int GetHashCode(TreeVariable obj)
        {
            return obj.VarName == null ? 0 : obj.VarName.GetHashCode();
        }
    }

    public class TreeBlockInfo
    {
        public int TreeIndex;
        public int BlockIndex;
        public TreeBlockInfo(int treeIndex, int blockIndex)
        {
            this.TreeIndex = treeIndex;
            this.BlockIndex = blockIndex;
        }
        /// <summary>
        /// Orders by tree first, then block: (1, 9) is less than (2, 0), and (2, 3) is less than
        /// (2, 4).
        /// </summary>
        public bool IsLessThan(TreeBlockInfo other)
        {
            return (this.TreeIndex < other.TreeIndex || this.TreeIndex == other.TreeIndex && this.BlockIndex < other.BlockIndex);
        }
    }

}
