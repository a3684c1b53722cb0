/*
 * Base for every node of the block tree. Blocks and their child fields share a tree, a parent link
 * and optional variable slots, and nodes that define variables also keep a list of
 * back-references. Derived blocks use the Parse helpers to turn raw field values into numbers,
 * vectors, colours or booleans. They report problems through FailurePoint and WarningPoint, which
 * return false and true so a calculation method can return their result directly.
 * AddOrUpdateVariable keeps both sides of a variable link in step: the slot in Variables on the
 * referring node and the References list on the referenced node.
 */
using CodeModel.Blockly.Models.Blocks;
using Microsoft.Xna.Framework;
using SandboxLib;
using SandboxLib.Cache;
using SandboxLib.Utils;
using System;
using System.Collections.Generic;

namespace CodeModel.Blockly.Models
{
    public abstract class BlocklyBase
    {
        public BlocklyTree Tree;

        public BlocklyBase Parent;

        /// <summary>
        /// Null when the constructor received a count of zero or less; otherwise only indexes below
        /// that count are valid.
        /// </summary>
        public BlocklyVariable[] Variables;

        /// <summary>
        /// Created only for nodes implementing IBlockVariable; it lists the nodes whose variable
        /// slots point at this one.
        /// </summary>
        public List<BlocklyBase> References;

        public BlocklyBase(BlocklyTree tree, BlocklyBase parent, int variableCount)
        {
            Tree = tree;

            Parent = parent;

            if (variableCount > 0)
                Variables = new BlocklyVariable[variableCount];

            if (this is IBlockVariable)
                References = new List<BlocklyBase>();
        }

        public abstract IEnumerable<BlocklyBase> GetChildren();

        public BlocklyBase RootParent
        {
            get {
                // Follows Parent links upward and returns this node itself when it has no parent.
                BlocklyBase currentParent = this;
                while (currentParent.Parent != null)
                {
                    currentParent = currentParent.Parent;
                }
                return currentParent; }
        }

        public BlocklyBlock BlockSelfOrParent
        {
            get
            {
                var selfParent = this;
                // Climbs to the nearest BlocklyBlock, so an error raised on a field or value is
                // dispatched against the block that owns it.
                while (!(selfParent is BlocklyBlock))
                    selfParent = selfParent.Parent;
                return selfParent as BlocklyBlock;
            }
        }

        public IEnumerable<BlocklyBase> AllSelfAndDescendants
        {
            // Walks the tree through GetChildren, starting with this node itself.
            get { return CacheExtensions.SelfAndDescendants<BlocklyBase>(this, d => d.GetChildren()); }
        }
        
        /// <summary>
        /// Maps each supported ErrorType to a user-facing message and resolution; any other value
        /// throws NotSupportedException.
        /// </summary>
        private void GetText(ErrorType error, out string message, out string resolution)
        {
            switch (error)
            {
                case ErrorType.NaN:
                    message = "Number Expected";
                    resolution = "Enter a valid number";
                    return;
                case ErrorType.InvalidUsageCommand:
                    message = "Invalid usage command";
                    resolution = "Maximum 3 letters, which can be a combination of 'X', 'Y', 'Z' and '-'";
                    return;
                case ErrorType.PatternNotFound:
                    message = "Pattern not found";
                    resolution = "Check pattern block exists";
                    return;
                case ErrorType.InvalidColour:
                    message = "Invalid Colour";
                    resolution = "Use the colour picker to select a colour";
                    return;
                default:
                    throw new NotSupportedException();
            };
        }

        public bool FailurePoint(ErrorType error)
        {
            // Unlike the other reporting overloads, this one dispatches without checking
            // Tree.MessagesEnabled.
            string message, resolution;
            GetText(error, out message, out resolution);
            BProject.Instance.DispatchError(new BlockErrorItem(BlockSelfOrParent, BlockErrorType.Error, message, resolution, null));
            return false;
        }

        public bool FailurePoint(string message, string resolution)
        {
            if(Tree.MessagesEnabled)
                BProject.Instance.DispatchError(new BlockErrorItem(BlockSelfOrParent, BlockErrorType.Error, message, resolution, null));

            return false;
        }

        public bool WarningPoint(ErrorType error)
        {
            if (Tree.MessagesEnabled)
            {
                string message, resolution;
                GetText(error, out message, out resolution);
                BProject.Instance.DispatchError(new BlockErrorItem(BlockSelfOrParent, BlockErrorType.Warning, message, resolution, null));
            }

            return true;
        }

        public bool WarningPoint(string message, string resolution)
        {
            if (Tree.MessagesEnabled)
                BProject.Instance.DispatchError(new BlockErrorItem(BlockSelfOrParent, BlockErrorType.Warning, message, resolution, null));

            return true;
        }

        /// <summary>
        /// These return the same values as the reporting methods but dispatch nothing.
        /// </summary>
        public bool FailurePoint_NoMsg() { return false; }

        public bool WarningPoint_NoMsg() { return true; }

        protected bool ParseInt(object numObj, out int result)
        {
            // Null gives 0 and false. Int and string inputs are handled directly, and any other
            // type goes through a dynamic cast; for example, a boxed double 2.7 becomes 2.
            if (numObj == null)
            {
                result = 0;
                return false;
            }

            if (numObj is int)
            {
                result = (int)numObj;
                return true;
            }
            else if (numObj is string)
            {
                return int.TryParse((string)numObj, out result);
            }
            else
            {
                result = (int)(dynamic)numObj;
                return true;
            }
        }

        protected bool ParseFloat(object numObj, out float result)
        {
            try
            {
                // Follows the same order as ParseInt, but any exception from the dynamic cast is
                // caught and reported as 0 and false. String input is parsed by float.TryParse
                // with the current culture.
                if (numObj == null)
                {
                    result = 0f;
                    return false;
                }

                if (numObj is float)
                {
                    result = (float)numObj;
                    return true;
                }
                else if (numObj is string)
                {
                    return float.TryParse((string)numObj, out result);
                }
                else
                {
                    result = (float)(dynamic)numObj;
                    return true;
                }
            }
            catch
            {
                result = 0f;
                return false;
            }
        }

        protected bool ParseVec3(object obj, out Vector3 result)
        {
            if (obj == null)
            {
                result = Vector3.Zero;
                return false;
            }

            // Only a boxed Vector3 is accepted; strings and other types give Vector3.Zero and
            // false.
            if (obj is Vector3)
            {
                result = (Vector3)obj;
                return true;
            }

            result = Vector3.Zero;
            return false;
        }

        protected bool ParseColour(object colourObj, out Color result)
        {
            try
            {
                // Any exception, including the cast failing on a non-string input, results in
                // White and false.
                var s = (string)colourObj;
                result = TwoWaySerialiser<object>.FromColourText(s); 
                return true;
            }
            catch
            {
                result = Color.White;
                return false;
            }
        }

        protected bool ParseBool(object boolObj, out bool result)
        {
            try
            {
                var s = (string)boolObj;
                // Any string succeeds: a case-insensitive "true" gives true and every other text
                // gives false. Null throws on ToLower and is caught, giving false and false.
                result = (s.ToLower() == "true");
                return true;
            }
            catch
            {
                result = false;
                return false;
            }
        }

        protected T AddOrUpdateVariable<T>(int index, string name) where T : BlocklyBase
        {
            // Variable names are looked up with the tree's global prefix, and the prefixed name is
            // what the new BlocklyVariable stores.
            string namePrefixed = Tree.GlobalVarPrefix + name;
            BlocklyVariable variable = Variables[index];

            //Already have variable (handle update or empty name)
            if (variable != null)
            {
                //If variable has value, remove reference to it
                if (variable.Value != null)
                {
                    // This node is removed from the old target's References before the slot is
                    // cleared, so a target never keeps a back-link to a node that no longer points
                    // at it.
                    variable.Value.References.Remove(this);
                }

                //Take out existing if we already have this at that index (not sure if should just update value rather than create new)
                Variables[index] = null;
            }

            // "_" leaves the slot empty and returns null without any lookup.
            if (name == "_")
            {
                return default(T);
            }

            //find anything that fits this name
            var variableBlock = Tree.Master.GetVariable(namePrefixed) as T;
            if (variableBlock == null)
            {
                return default(T);
            }

            Variables[index] = new BlocklyVariable(namePrefixed) { Value = variableBlock };
            if (variableBlock != null)
            {
                // Only IBlockVariable nodes have a References list, so lookups are expected to
                // resolve to such nodes.
                variableBlock.References.Add(this);
            }

            return variableBlock;
        }

        /// <summary>
        /// Binds a known node directly instead of looking it up by name. The variable takes the
        /// target's name when the target is an IBlockVariable, and an empty name otherwise. Null
        /// clears the slot and returns false.
        /// </summary>
        protected bool AddOrUpdateVariable(int index, BlocklyBase value)
        {
            BlocklyVariable variable = Variables[index];

            //remove old reference
            if (variable != null)
            {
                if (variable.Value != null)
                {
                    variable.Value.References.Remove(this);
                }

                //Take out existing if we already have this at that index (not sure if should just update value rather than create new)
                Variables[index] = null;
            }

            if(value == null)
            {
                return false;
            }

            //add new reference
            string name = value is IBlockVariable ? (value as IBlockVariable).Name : "";

            Variables[index] = new BlocklyVariable(name) { Value = value };
            if (value != null)
            {
                value.References.Add(this);
            }

            return true;
        }
    }
}
