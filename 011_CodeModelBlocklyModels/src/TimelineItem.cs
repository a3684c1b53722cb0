/*
 * Represents a timeline file whose content is a list of tab items holding Blockly XML, and builds
 * a BlocklyTree from the first tab's XML. AfterDeserialize reads the tab list from Filepath, and
 * Save writes it back through the project save session. GetOrCreateTree builds the tree lazily.
 * RecreateTree rebuilds it and moves the user's selections to the new blocks by Id.
 * SetTypeToFirstBlock sets the first tab's type from the top-left root block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using FileFolderTreeview.Models;
using SandboxLib;
using SandboxLib.Utils;
using CodeModel.Blockly;

namespace CodeModel.Blockly.Models {
    public class TimelineItem : FileItem, ITreesContainerFileItem
    {

        public TimelineItemVersion Version { get; set; }

        [XmlIgnore]
        public List<TimelineTabItem> TabItems { get; set; }

        [XmlIgnore]
        public BlocklyTree Tree { get; set; }

        /// <summary>
        /// TabItems stays null until AfterDeserialize loads it, so members that read TabItems need
        /// that call first.
        /// </summary>
        public TimelineItem()
            : base()
        {
        }

        public TimelineItem(string filepath, TimelineTabItemType type)
            : base(filepath)
        {
            TabItems = new List<TimelineTabItem>();
            // The first tab is named after the file without its extension, so "anims/walk.xml"
            // gives "walk".
            AddTabItem(Path.GetFileNameWithoutExtension(filepath), type);
        }

        public virtual BlocklyTree GetOrCreateTree()
        {
            // Only the first tab feeds the tree, and with no tabs the result stays null. Once
            // built, the tree is reused until RecreateTree replaces it.
            if (Tree == null && TabItems.Count > 0)
            {
                Tree = new BlocklyTree(TabItems[0].Xml);
            }
            return Tree;
        }


        public BlocklyTree RecreateTree()
        {
            var oldTree = Tree;
            // Each flag notes whether a selection points into the tree being replaced. Only those
            // selections are changed below, and selections held elsewhere stay as they are.
            bool selectedValid = oldTree != null && BProject.UserSelection.SelectedBlock != null && oldTree.TryFindBlock(BProject.UserSelection.SelectedBlock);
            bool selectedModelValid = oldTree != null && BProject.UserSelection.SelectedModelBlock != null && oldTree.TryFindBlock(BProject.UserSelection.SelectedModelBlock);
            var selectedUVMeshBlockValid = oldTree != null && BProject.UserSelection.SelectedUVBlock != null && oldTree.TryFindBlock(BProject.UserSelection.SelectedUVBlock);
            var selectedAnimPoseBlockValid = oldTree != null && BProject.UserSelection.SelectedPoseBlock != null && oldTree.TryFindBlock(BProject.UserSelection.SelectedPoseBlock);
            var selectedAnimClipBlockValid = oldTree != null && BProject.UserSelection.SelectedClipBlock != null && oldTree.TryFindBlock(BProject.UserSelection.SelectedClipBlock);
            if (TabItems.Count > 0)
            {
                Tree = new BlocklyTree(TabItems[0].Xml);
                // Each selection moves to the new block with the same Id. The "as" casts give null
                // when that block is not of the expected type.
                if (selectedValid)
                    BProject.UserSelection.SelectedBlock = Tree.TryFindBlock(BProject.UserSelection.SelectedBlock.Id);
                if (selectedModelValid)
                    BProject.UserSelection.SetSelectedModel(Tree.TryFindBlock(BProject.UserSelection.SelectedModelBlock.Id));
                if (selectedUVMeshBlockValid)
                    BProject.UserSelection.SetSelectedUVBlock(Tree.TryFindBlock(BProject.UserSelection.SelectedUVBlock.Id) as UVLayoutBlock);
                if (selectedAnimPoseBlockValid)
                    BProject.UserSelection.SetSelectedAnimPose(Tree.TryFindBlock(BProject.UserSelection.SelectedPoseBlock.Id) as AnimPoseBlock);
                if (selectedAnimClipBlockValid)
                    BProject.UserSelection.SetSelectedAnimClip(Tree.TryFindBlock(BProject.UserSelection.SelectedClipBlock.Id) as AnimClipVar);

            }
            else
            {
                // With no tabs there is no new tree, so selections that pointed into the old one
                // are cleared.
                if (selectedValid)
                    BProject.UserSelection.SelectedBlock = null;
                if (selectedModelValid)
                    BProject.UserSelection.SetSelectedModel(null);
                if (selectedUVMeshBlockValid)
                    BProject.UserSelection.SetSelectedUVBlock(null);
                if (selectedAnimPoseBlockValid)
                    BProject.UserSelection.SetSelectedAnimPose(null);
                if (selectedAnimClipBlockValid)
                    BProject.UserSelection.SetSelectedAnimClip(null);
                Tree = null;

            }
            return Tree;
        }


       
        public TimelineTabItem AddTabItem(string name, TimelineTabItemType type)
        {
            var tabItem = new TimelineTabItem()
            {
                Name = name,
                Type = type
            };
            TabItems.Add(tabItem);
            return tabItem;
        }

        public override void AfterDeserialize(FileFolderTreeviewItem parent)
        {
            base.AfterDeserialize(parent);
            var version = Version;

            // The tab list lives in the file at Filepath. A null load result becomes an empty
            // list.
            TabItems = XmlFile.Load<List<TimelineTabItem>>(Filepath);
            if (TabItems == null)
            {
                TabItems = new List<TimelineTabItem>();
            }
        }

        public void SetTypeToFirstBlock()
        {
            // With no tabs this returns null, and the method returns at the next test before the
            // tree is used.
            var tree = GetOrCreateTree();
            var tab = TabItems.FirstOrDefault();
            if (tab == null)
                return;
            // Picks the top-most root block, with ties going to the smaller X, so blocks at
            // (50,10) and (20,10) give the one at X 20.
            var block = tree.RootBlocks.OrderBy(b => b.Position.Y).ThenBy(b => b.Position.X).FirstOrDefault();
            if (block == null)
            {
                // An empty tree, like any block type not listed below, makes the tab Export.
                tab.Type = TimelineTabItemType.Export;
                return;
            }
            if (block is PatternExtrudeProcessVarBlock)
            {
                tab.Type = TimelineTabItemType.Pattern;
                return;
            }
            if (block is ComposeVarBlock)
            {
                tab.Type = TimelineTabItemType.Compose;
                return;
            }
            if (block is UVLayoutBlock)
            {
                tab.Type = TimelineTabItemType.UV;
                return;
            } 
            if (block is AnimPoseBlock)
            {
                tab.Type = TimelineTabItemType.AnimPose;
                return;
            } 
            if (block is AnimClipVar)
            {
                tab.Type = TimelineTabItemType.AnimClip;
                return;
            }
            tab.Type = TimelineTabItemType.Export;

        }

        public void Save(bool isAutosave)
        {
            WriteXml(isAutosave, TabItems, Filepath);
        }

        /// <summary>
        /// Saves that lock the same session object run one at a time. The path is mapped into the
        /// session by ToProjectSessionFilepath, and only a non-autosave also calls UserSaveSession.
        /// </summary>
        public static void WriteXml(bool isAutosave, object data, string filepath)
        {
            lock (BProject.saveSession)
            {
                XmlFile.Save(data, BProject.saveSession.ToProjectSessionFilepath(filepath));
                if (!isAutosave)
                {
                    BProject.saveSession.UserSaveSession();
                }
            }
        }
    }
}
