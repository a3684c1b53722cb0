/*
 * Abstract block node built from Blockly XML. FromNode reads the type, id, position and shadow
 * flag, turns each field, value and statement element into a child, and builds the next block into
 * a doubly linked sibling chain. Derived blocks implement TryCalculateValues, which reads Fields
 * and may pass data on to NextSibling, and GetValue. The other members edit the tree in place by
 * moving blocks in and out of sibling chains, value inputs and the tree's root list, keeping
 * PrevSibling and NextSibling paired as they go. The Interactive hooks let subclasses react to
 * edits; the base versions return false, except the creation hook.
 */
using CodeModel.Blockly.Models.Blocks;
using CodeModel.Blockly.Models.Compose;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SandboxLib;
using SandboxLib.Foundations;
using SandboxLib.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace CodeModel.Blockly.Models
{
    public abstract class BlocklyBlock : BlocklyBase
    {
        public string Type;
        public string Id;
        public Vector2 Position;
        public bool IsShadow;
        public List<BlocklyBlockChild> Fields;

        public BlocklyBlock PrevSibling;
        public BlocklyBlock NextSibling;
        public int ExecutionIndex { get; set; } = -1;

        public abstract bool TryCalculateValues(object prevData);

        /// <summary>
        /// Calculates a block that no previous block hands data to, e.g. a root block.
        /// </summary>
        public bool TryCalculateValues() { return TryCalculateValues(null); }

        public abstract Err<object> GetValue();

        /// <summary>
        /// Used to decide wether to rebuild model or just update existing one
        /// </summary>
        public bool ChangesRequireModelRefill = true;

        /// <summary>
        /// Root block of this block that is a sibling
        /// </summary>
        public BlocklyBlock RootSibling
        {
            get
            {
                var root = this;
                // Follows PrevSibling links to the head of this block's chain.
                while (root.PrevSibling != null)
                    root = root.PrevSibling;
                return root;
            }
        }
        /// <summary>
        /// Root block of the parent (curretn instance included)
        /// </summary>
        public BlocklyBlock RootParentSibling
        {
            get
            {
                // When the topmost node is not a block, this block itself is returned rather than
                // the head of its chain.
                var parent = RootParent;
                if (parent is BlocklyBlock)
                    return (parent as BlocklyBlock).RootSibling;

                return this;
            }
        }

        public IEnumerable<BlocklyBlock> SelfAndDescendants
        {
            get { return AllSelfAndDescendants.OfType<BlocklyBlock>(); }
        }

        public BlocklyBlock(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node, int variableCount = 0)
            : base(tree, parent, variableCount)
        {
            PrevSibling = prevSibling;
            // Fields is created before Construct runs, because FromNode fills it.
            Fields = new List<BlocklyBlockChild>();

            if (node != null)
                Construct(node);
        }


        public void Construct(XmlNode node)
        {
            FromNode(node);
        }

        protected void FromNode(XmlNode node)
        {
            Type = node.Attribute("type")?.Value;
            Id = node.Attribute("id")?.Value;
            Position = new Vector2(
                node.AttributeAsInt("x"),
                node.AttributeAsInt("y")
            );
            // Shadow blocks are recognised by the element name, not by an attribute.
            IsShadow = node.Name == "shadow";

            // Clearing first makes a repeated Construct replace the children instead of appending
            // duplicates.
            Fields.Clear();
            foreach (var field in node.Elements())
            {
                // Element names other than these four are ignored.
                switch (field.Name)
                {
                    case "field":
                        Fields.Add(new BlocklyField(Tree, this, field));
                        break;
                    case "value":
                        Fields.Add(new BlocklyValue(Tree, this, field));
                        break;
                    case "statement":
                        Fields.Add(new BlocklyStatement(Tree, this, field));
                        break;
                    case "next":
                        // The next block gets the same Parent as this block and this block as its
                        // PrevSibling. It is built recursively, so a chain of n blocks is built
                        // through n nested calls.
                        NextSibling = BlocklyTree.CreateBlockFrom(field.FirstChild, Parent, this, Tree);
                        break;
                }
            }
        }

        public override IEnumerable<BlocklyBase> GetChildren()
        {

            // Fields come before the next sibling, so a descendant walk from a block covers its
            // inputs and then the rest of its chain.
            foreach (var field in Fields)
                yield return field;

            if (NextSibling != null)
                yield return NextSibling;
        }

        public void RemoveFromParent()
        {
            // A null Parent marks a top-level block in the workspace. Otherwise the parent is
            // expected to be a BlocklyValue owned by a block, and that whole value child is
            // removed from the owner's Fields.
            if (Parent == null)
            {
                //root block on world
                Tree.RootBlocks.Remove(this);
            }
            else
            {
                //child of a block
                BlocklyValue oldParentValue = Parent as BlocklyValue;
                (oldParentValue.Parent as BlocklyBlock).Fields.Remove(oldParentValue);
                oldParentValue.SetActive(null);
                Parent = null;
            }
        }

        /// <summary>
        /// assumes that the next block is a root block not already in a sibling chain
        /// </summary>
        public void InsertBLockLLNext(BlocklyBlock newNext)
        {
            // Example: for chain A-C, calling A.InsertBLockLLNext(B) where B heads B-B1 gives
            // A-B-B1-C, because C is reattached after the last block of the inserted chain.
            var oldNext = NextSibling;
            NextSibling = newNext;
            newNext.PrevSibling = this;

            if (oldNext != null)
            {
                var newNext_final = newNext.FinalBlockInNextChain();
                newNext_final.NextSibling = oldNext;
                oldNext.PrevSibling = newNext_final;
            }
        }

        public void RemoveFromBlocksLL(bool splice)
        {
            //remove prevblock ref to this

            if (PrevSibling == null)
                Tree.RemoveRootBlock(this); //Because its still in the workspace
            else
                PrevSibling.NextSibling = null;

            //deal with next block left behind
            if (splice && NextSibling != null)
            {
                if (PrevSibling != null)
                {
                    PrevSibling.NextSibling = NextSibling;
                    NextSibling.PrevSibling = PrevSibling;
                }
                else //another root block to remove
                {
                    NextSibling.PrevSibling = null;
                    Tree.AddRootBlock(NextSibling); //Because its still in the workspace
                }
                NextSibling = null;
            }

            PrevSibling = null;
        }

        public BlocklyBlock FinalBlockInNextChain()
        {
            // Returns this block itself when nothing follows it.
            var current = this;
            while (current.NextSibling != null)
                current = current.NextSibling;
            return current;
        }


        public BlocklyBlockChild Child(string name)
        {
            // Returns the first child with a matching name, or null when there is none.
            for (int i = 0; i < Fields.Count; i++)
            {
                if (Fields[i].Name == name)
                    return Fields[i];
            }
            return null;
        }


        public void AddValueChild(string valueName, BlocklyBlock valueInputBlock)
        {
            // Removing first keeps at most one child per input name.
            RemoveValueChild(valueName); //Remove existing value blocks with same name

            // create new placeholder child value
            var valueChild1 = new BlocklyValue(Tree, this);
            valueChild1.Name = valueName;
            Fields.Add(valueChild1);

            //set new value child value input as argument
            valueChild1.SetActive(valueInputBlock);
        }

        public void InsertValueChild(string valueName, BlocklyBlock valueInputBlock)
        {
            //Drop anything down existing, undo in inversion of recursiveness
            BlocklyValue oldValueBlock = Child(valueName) as BlocklyValue;
            if (oldValueBlock != null)
            {
                BlocklyBlock oldBlock = oldValueBlock.ActiveBlock;
                oldBlock.RemoveFromParent();

                if(valueInputBlock is IHasRightConnection)
                {
                    (valueInputBlock as IHasRightConnection).InsertRightConnection(oldBlock);
                }
                else
                {
                    Tree.AddRootBlock(oldBlock);
                }
            }

            AddValueChild(valueName, valueInputBlock);
        }

        public void RemoveValueChild(string valueName)
        {
            //assume there is only one of this type (anything else is probs an error)
            for (int i = Fields.Count - 1; i >= 0; i--)
            {
                if (Fields[i].Name == valueName)
                    Fields.RemoveAt(i);
            }
        }

        protected BezierInfo ParseBezierJSON(string json)
        {
            // Blank text gives null, a JSON array or object goes to the matching BezierInfo
            // constructor, and any other JSON value makes the JObject cast throw.
            if (string.IsNullOrWhiteSpace(json))
                return null;

            var obj = JsonConvert.DeserializeObject(json);
            if (obj is JArray)
                return new BezierInfo((JArray)obj);
            else
                return new BezierInfo((JObject)obj);
        }

        public void JS_SelectBlock()
        {
            //Inform UI we are manually triggering this
            BProject.Instance.UIDispatchAction(() =>
            {
                // Id is passed as an escaped script string literal.
                BProject.OnChangeObj.browser.ExecuteScript($"selectBlockById({JsonConvert.ToString(Id ?? "")})");
            });
        }

        public virtual bool InteractiveOnCreate(ComposeRuntimeLayer rootLayer)
        {
            return this is IBlockVariable == false; //render variable references, dont render variable definition
        }
        public virtual bool InteractiveOnAddToParent(ComposeRuntimeLayer rootLayer)
        {
            return false;
        }
        public virtual bool InteractiveOnRemoveFromParent(ComposeRuntimeLayer rootLayer, BlocklyBase oldParent)
        {
            return false;
        }
        public virtual bool InteractiveOnAddToPrevSibling(ComposeRuntimeLayer rootLayer)
        {
            return false;
        }
        public virtual bool InteractiveOnRemoveFromPrevSibling(ComposeRuntimeLayer rootLayer, BlocklyBlock oldPrevSibling)
        {
            return false;
        }
        public virtual bool InteractiveOnAddToInput(ComposeRuntimeLayer rootLayer)
        {
            return false;
        }
        public virtual bool InteractiveOnFieldChange(ComposeRuntimeLayer rootLayer)
        {
            return false;
        }

        public override string ToString()
        {
            // Shadow blocks are tagged in the text; the variable name slot is left empty for
            // blocks that are not IBlockVariable.
            string additionalInfo = IsShadow ? " [is shadow]" : "";

            return $"{GetType().Name}{additionalInfo} [{(this as IBlockVariable)?.Name}] [{Id.ToUpper()}] [X {Position.X}] [Y {Position.Y}] [{Fields.Count} children]";
        }
    }
}
