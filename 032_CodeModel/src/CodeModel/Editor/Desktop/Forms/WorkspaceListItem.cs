using System;
using System.Linq;
using Eto.Forms;
using FileFolderTreeview;
using FileFolderTreeview.Models;
using CodeModel.Blockly;
using CodeModel.Blockly.Models;
using System.IO;

namespace CodeModel.Editor.Desktop.Forms
{
    /// <summary>
    /// Wraps exactly one of a timeline item or an export item; the other is null, and the members
    /// below branch on which one is set.
    /// </summary>
    public class WorkspaceListItem : TreeGridItem
    {
        public readonly TimelineItem item;
        public readonly ExportItem exportItem;

        public string Name
        {
            // Falls back from the first tab name to the export view name, then to "NONE" when
            // neither exists.
            get { return item?.TabItems.FirstOrDefault()?.Name ?? exportItem?.ViewName ?? "NONE"; }
            set
            {
                if (item != null)
                    SetTimelineName(value);
                else
                    SetExportItemName(value);
            }
        }

        public TimelineTabItemType Type
        {
            get { return item?.TabItems.FirstOrDefault()?.Type ?? TimelineTabItemType.Export; }
        }

        public FileFolderTreeviewItem FileItem
        {
            get { return item ?? (FileFolderTreeviewItem)exportItem; }
        }

        /// <summary>
        /// The node text comes from ViewName, so exportItem must be non-null whenever item is null.
        /// </summary>
        public WorkspaceListItem(TimelineItem item, ExportItem exportItem) : base(item != null ? item.ViewName : exportItem.ViewName)
        {
            this.item = item;
            this.exportItem = exportItem;
        }

        public void SetTimelineName(string newName)
        {
            if (string.IsNullOrEmpty(newName))
                return;

            // The model name carries the ".item" extension, while the tab name set below holds the
            // bare name.
            string oldName = this.item.Name;
            this.item.Name = newName + ".item";

            string oldFilepath = this.item.Filepath;
            string newFilepath = Path.Combine(Path.GetDirectoryName(oldFilepath), newName + ".item");
            // The comparison ignores case, so a rename that only changes letter case leaves the
            // file where it is.
            if (oldFilepath.ToLower() != newFilepath.ToLower()) //Make sure they aren't the same, BEFORE CHECKING IF ANY EXIST. (We want the user to rename files.)
            {
                if (File.Exists(oldFilepath)) //Make sure the file we are editing exists.
                {
                    // An existing file at the target path is kept and the rename is abandoned.
                    if (File.Exists(newFilepath)) //Detect Problem; if file already exists.
                    {
                        this.item.Name = oldName; //Solution: We keep the other file and the old name.
                        return;
                    }
                    File.Move(oldFilepath, newFilepath);
                }
            }

            // The path is updated even when no file was moved, so a missing source still ends up
            // pointing at the new name.
            this.item.Filepath = newFilepath;

            // Assumes at least one tab item exists.
            this.item.TabItems[0].Name = newName;
            this.item.Save(true);

            // The project file is saved after the item so that it records the new path.
            BProject.Instance.Save(true);
        }

        public void SetExportItemName(string newName)
        {
            if (string.IsNullOrEmpty(newName))
                return;

            this.exportItem.Name = newName + ".export";

            string oldFilepath = this.exportItem.Filepath;
            string newFilepath = Path.Combine(Path.GetDirectoryName(oldFilepath), newName + ".export");
            // Same case-insensitive rule as timeline renames; a rename that only changes letter
            // case keeps the old file name.
            if (oldFilepath.ToLower() != newFilepath.ToLower()) //Make sure they aren't the same, BEFORE CHECKING IF ANY EXIST. (We want the user to rename files.)
            {
                if (File.Exists(oldFilepath)) //Make sure the file we are editing exists.
                {
                    if (File.Exists(newFilepath)) //Detect Problem; if file already exists.
                        File.Delete(newFilepath); //Solution: We override and replace it.
                    File.Move(oldFilepath, newFilepath);
                }
            }

            this.exportItem.Filepath = newFilepath;

            BProject.Instance.Save(true);
        }
    }
}
