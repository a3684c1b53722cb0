/*
 * Keeps a tree of nodes in which each child's ParentNode follows the child lists. Tree holds the
 * root and a default item size of 50 by 25. Each TreeNode watches its own Nodes collection: adding
 * a child sets the child's ParentNode, and removing or clearing releases it. Index and
 * PrevSiblings read the position from the parent's list on every call, so they follow the current
 * order.
 */
using SandboxLib.Shapes._2D;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;

namespace SandboxLib.Structures
{
    public class Tree<TTreeNode> where TTreeNode : TreeNode
    {
        public int itemWidth;
        public int itemHeight;

        public TTreeNode RootNode;

        public Tree()
        {
            itemWidth = 50;
            itemHeight = 25;
        }
    }

    public class TreeNode
    {
        public ObservableCollection<TreeNode> Nodes { get; set; }
        [XmlIgnore]
        public Func<int> Index;

        [XmlIgnore]
        public RectangleF Area;
        [XmlIgnore]
        public TreeNode ParentNode { get; private set; }
        [XmlIgnore]
        public TreeNode PrevSibling { get; private set; }
        public TreeNode NextSibling { get; private set; }
        [XmlIgnore]
        public Func<System.Collections.Generic.IEnumerable<TreeNode>> PrevSiblings { get; private set; }

        // Children as last seen by the handler, so a Reset can release the ones that were removed.
        private readonly System.Collections.Generic.List<TreeNode> knownNodes = new System.Collections.Generic.List<TreeNode>();

        public TreeNode()
        {
            this.Nodes = new ObservableCollection<TreeNode>();
            this.Nodes.CollectionChanged += this.Nodes_CollectionChanged;

            // Evaluated on each call through IndexOf, so it scans the parent's list every time; a
            // root gives 0.
            Index = () => ParentNode == null ? 0 : ParentNode.Nodes.IndexOf(this);
            Area = new RectangleF();
            // Yields the children before this one in the parent's list, or null rather than an
            // empty sequence for a root.
            PrevSiblings = () =>
            {
                var parent = ParentNode;
                return parent == null ? null : parent.Nodes.Take(Index());
            };
        }

        private void Nodes_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            var current = (System.Collections.Generic.IEnumerable<TreeNode>)sender;
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
            {
                foreach (var item in knownNodes)
                {
                    if (item.ParentNode == this && !current.Contains(item))
                        item.ParentNode = null;
                }
            }
            // Old items are handled before new ones, so a Move, which lists the same node in both,
            // leaves it still parented here. A removed node keeps its ParentNode if it already
            // belongs to another parent, for example after being added elsewhere first.
            if (e.OldItems != null)
            {
                foreach (var item in e.OldItems)
                {
                    if ((item as TreeNode).ParentNode == this)
                        (item as TreeNode).ParentNode = null;
                }
            }
            if (e.NewItems != null)
            {
                foreach (var item in e.NewItems)
                {
                    (item as TreeNode).ParentNode = this;
                }
            }
            knownNodes.Clear();
            knownNodes.AddRange(current);
        }
    }
}
