using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace FileFolderTreeview.Models
{
    /// <summary>
    /// A file or folder of a project tree, saved with XmlSerializer. A child's path is its parent's
    /// path and its own file name, so a moved tree follows its root.
    /// </summary>
    [XmlInclude(typeof(FileItem))]
    [XmlInclude(typeof(FolderItem))]
    public abstract class FileFolderTreeviewItem
    {
        public string Filepath { get; set; }

        public List<FileFolderTreeviewItem> Children { get; set; } = new List<FileFolderTreeviewItem>();

        [XmlIgnore]
        public FileFolderTreeviewItem ParentItem { get; set; }

        string name;

        /// <summary>
        /// The file or folder name, with its extension: the file's own until a new name is given.
        /// </summary>
        [XmlIgnore]
        public string Name
        {
            get => name ?? Path.GetFileName(Filepath);
            set => name = value;
        }

        /// <summary>
        /// The name shown in the tree: without the extension.
        /// </summary>
        [XmlIgnore]
        public string ViewName => Path.GetFileNameWithoutExtension(Filepath);

        /// <summary>
        /// This item and all items below it, parents before children.
        /// </summary>
        [XmlIgnore]
        public IEnumerable<FileFolderTreeviewItem> SelfAndDescendants => new[] { this }.Concat(Children.SelectMany(c => c.SelfAndDescendants));

        protected FileFolderTreeviewItem()
        {
        }

        protected FileFolderTreeviewItem(string filepath)
        {
            Filepath = filepath;
        }

        /// <summary>
        /// Links the loaded tree: each item gets its parent and its path below the parent's.
        /// </summary>
        public virtual void AfterDeserialize(FileFolderTreeviewItem parent)
        {
            ParentItem = parent;
            if (parent != null)
            {
                Filepath = Path.Combine(parent.Filepath, Path.GetFileName(Filepath));
            }

            foreach (var child in Children)
            {
                child.AfterDeserialize(this);
            }
        }
    }

    public class FileItem : FileFolderTreeviewItem
    {
        public FileItem()
        {
        }

        public FileItem(string filepath) : base(filepath)
        {
        }
    }

    public class FolderItem : FileFolderTreeviewItem
    {
        /// <summary>
        /// Whether the tree shows the children sorted by name rather than in their own order.
        /// </summary>
        public bool Sort { get; set; } = true;

        public FolderItem()
        {
        }

        public FolderItem(string filepath) : base(filepath)
        {
        }

        /// <summary>
        /// Puts the item at the index in this folder and makes this folder its parent.
        /// </summary>
        public void ChildrenInsert(int index, FileFolderTreeviewItem item)
        {
            item.ParentItem = this;
            Children.Insert(index, item);
        }
    }
}
