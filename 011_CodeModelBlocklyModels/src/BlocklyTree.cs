/*
 * Holds one tree of top-level Blockly blocks built from workspace XML, keeps them in reading order
 * by canvas position, and recalculates them incrementally. Blocks are created through a static
 * table that maps each lower-cased type attribute to a constructor, and unknown types fall back to
 * BlocklyTestBlock. Each root block's ExecutionIndex matches its list position, and
 * isDirtyStartIndex marks the first root whose values must be recomputed; CalcAllDirtyBlocks walks
 * forward from there and stops at a BreakExecutionBlock. When the tree belongs to a
 * BlocklyMasterTree, dirty marking goes through the master using currentMasterIndex, which
 * AddToMasterTree keeps equal to the tree's slot in Master.Trees. Variable names resolve first
 * from the ScopeVariables stack, then from root blocks implementing IBlockVariable, with
 * GlobalVarPrefix prepended.
 */
using CodeModel.Blockly.Blockly.Events;
using Microsoft.Xna.Framework;
using Newtonsoft.Json;
using Sandbox;
using SandboxLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Xml;
using System.Xml.Linq;

namespace CodeModel.Blockly.Models
{
  public class BlocklyTree
  { 
    /// <summary>
    /// Placeholder name that GetAllVariableNames leaves out of the listed variables, as it does
    /// blank names.
    /// </summary>
    public const string NullVar = "_";
    /// <summary>
    /// Slot of this tree in Master.Trees; it is passed to the master when marking dirty and stored
    /// in each TreeVariable. AddToMasterTree sets it to -1 on detach and shifts it when other trees
    /// are inserted or removed before it.
    /// </summary>
    public int currentMasterIndex;
    /// <summary>
    /// First root-block index still needing recalculation; a value equal to RootBlocks.Count means
    /// up to date. CalcAllDirtyBlocks advances it as it works, so after a pass it ends at Count or
    /// at the first BreakExecutionBlock it met.
    /// </summary>
    public int isDirtyStartIndex;
    public BlocklyMasterTree Master { get; internal set; }
    public bool IsDirty
    {
      // Example: with 5 root blocks and the start index left at 3 by a break block, the tree keeps
      // reporting dirty.
      get { return isDirtyStartIndex < RootBlocks.Count; }
    }

    /// <summary>
    /// Signature shared by every entry of blockTypesLookup; each entry builds one block from its
    /// XML node.
    /// </summary>
    public delegate BlocklyBlock CreateBlockFunc(BlocklyTree tree,
      BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node);

    public static Dictionary<string, CreateBlockFunc> blockTypesLookup;

    #region statics

    static BlocklyTree()
    {
      // Filled once by the static constructor. Dictionary.Add throws on a repeated key, so each
      // type string here must be distinct or type initialization fails. Keys are lower case
      // because CreateBlockFrom lower-cases the XML type before lookup.
      blockTypesLookup = new Dictionary<string, CreateBlockFunc>();

      blockTypesLookup.Add("math_number", (tree, parent, prevSibling, blockNode) => new BlocklyMathNumber(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("angle", (tree, parent, prevSibling, blockNode) => new BlocklyMathAngle(tree, parent, prevSibling, blockNode));

      // Some creators, such as this one and the other variable blocks, pass only the tree and node
      // and drop parent and prevSibling.
      blockTypesLookup.Add("pattern_extrude_process", (tree, parent, prevSibling, blockNode) => new PatternExtrudeProcessVarBlock(tree, blockNode));
      blockTypesLookup.Add("pattern_set_extrude_surface", (tree, parent, prevSibling, blockNode) => new PatternSetExtrudeSurfaceBlock(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("pattern_surface_rhs_value", (tree, parent, prevSibling, blockNode) => new PatternSurfaceRHSValueBlock(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("pattern_curve_rhs_value", (tree, parent, prevSibling, blockNode) => new PatternCurveRHSValueBlock(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("pattern_ref_curve_rhs_value", (tree, parent, prevSibling, blockNode) => new PatternRefCurveRHSValueBlock(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("pattern_uniform_samples_rhs_value", (tree, parent, prevSibling, blockNode) => new PatternUniformSamplesRHSValueBlock(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("add_pattern_mod", (tree, parent, prevSibling, blockNode) => new PatternAddPatternModBlock(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("pattern2_set_curve", (tree, parent, prevSibling, blockNode) => new SetPatternCurveItemBlock(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("pattern2_extrude_iterate_by", (tree, parent, prevSibling, blockNode) => new PatternExtrudeIterateByBlock(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("pattern2_blend_curve", (tree, parent, prevSibling, blockNode) => new PatternRHSBlendCurveBlock(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("pattern2_add_process", (tree, parent, prevSibling, blockNode) => new PatternAddProcessBlock(tree, parent, prevSibling, blockNode));

      blockTypesLookup.Add("physics_add_to_bone", (tree, parent, prevSibling, blockNode) => new PhysicsAddToBoneBlock(tree, parent, prevSibling, blockNode));

      blockTypesLookup.Add("compose_var", (tree, parent, prevSibling, blockNode) => new ComposeVarBlock(tree, blockNode));
      blockTypesLookup.Add("compose2_layer", (tree, parent, prevSibling, blockNode) => new ComposeLayerBlock(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("compose2_layer_var", (tree, parent, prevSibling, blockNode) => new ComposeRHSPatternVarBlock(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("compose2_layer_compose_var", (tree, parent, prevSibling, blockNode) => new ComposeRHSComposeVarBlock(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("compose2_layer_surface_marker", (tree, parent, prevSibling, blockNode) => new ComposeSurfaceMarkerBlock(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("compose2_layer_line_marker", (tree, parent, prevSibling, blockNode) => new ComposeLineMarkerBlock(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("compose2_set_bone_parent", (tree, parent, prevSibling, blockNode) => new ComposeRHSSetBoneParentBlock(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("compose_option_is_convex", (tree, parent, prevSibling, blockNode) => new ComposeRHSOptionIsConvexBlock(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("compose_option_mirror", (tree, parent, prevSibling, blockNode) => new ComposeRHSOptionMirrorBlock(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("compose_option_flat_shading", (tree, parent, prevSibling, blockNode) => new ComposeRHSOptionFlatShadingBlock(tree, parent, prevSibling, blockNode));

      blockTypesLookup.Add("transform_scale", (tree, parent, prevSibling, blockNode) => new TransformRHSScaleBlock(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("transform_rotation", (tree, parent, prevSibling, blockNode) => new TransformRHSRotationBlock(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("transform_offset", (tree, parent, prevSibling, blockNode) => new TransformRHSOffsetBlock(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("transform_axis_angle", (tree, parent, prevSibling, blockNode) => new TransformRHSAxisAngleBlock(tree, parent, prevSibling, blockNode));

      blockTypesLookup.Add("uv_layout", (tree, parent, prevSibling, blockNode) => new UVLayoutBlock(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("uv_layout_new_grid_col_row", (tree, parent, prevSibling, blockNode) => new UVLayoutNewGridColRowBlock(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("uv_layout_add_layout", (tree, parent, prevSibling, blockNode) => new UVLayoutAddLayoutBlock(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("uv_material", (tree, parent, prevSibling, blockNode) => new UVMaterialBlock(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("uv_material_pattern", (tree, parent, prevSibling, blockNode) => new UVMaterialPatternBlock(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("uv_material_texture", (tree, parent, prevSibling, blockNode) => new UVMaterialTextureBlock(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("uv_material_tint", (tree, parent, prevSibling, blockNode) => new UVMaterialTintBlock(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("uv_material_specular", (tree, parent, prevSibling, blockNode) => new UVMaterialSpecularBlock(tree, parent, prevSibling, blockNode));

      blockTypesLookup.Add("anim_pose", (tree, parent, prevSibling, blockNode) => new AnimPoseBlock(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("pose_rotate_axis", (tree, parent, prevSibling, blockNode) => new PoseRotateAxis(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("pose_translate", (tree, parent, prevSibling, blockNode) => new PoseTranslate(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("pose_scale", (tree, parent, prevSibling, blockNode) => new PoseScale(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("anim_pose_combine", (tree, parent, prevSibling, blockNode) => new CombinePosesBlock(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("anim_clip_var", (tree, parent, prevSibling, blockNode) => new AnimClipVar(tree, blockNode));
      blockTypesLookup.Add("anim_clip_added_pose", (tree, parent, prevSibling, blockNode) => new AnimClipAddedPoseBlock(tree, parent, prevSibling, blockNode));

      blockTypesLookup.Add("math_arithmetic", (tree, parent, prevSibling, blockNode) => new BlocklyMathArithmetic(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("math_vector3", (tree, parent, prevSibling, blockNode) => new BlocklyMathVector3(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("math_vector3_dir", (tree, parent, prevSibling, blockNode) => new BlocklyMathVector3Dir(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("variable_get", (tree, parent, prevSibling, blockNode) => new VariableGetBlock(tree, parent, blockNode));
      blockTypesLookup.Add("break_execution", (tree, parent, prevSibling, blockNode) => new BreakExecutionBlock(tree, parent, blockNode));
      blockTypesLookup.Add("transform_yaw_pitch_roll", (tree, parent, prevSibling, blockNode) => new TransformRHSYawPitchRollBlock(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("uv_flip", (tree, parent, prevSibling, blockNode) => new UVFlip(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("uv_rotate", (tree, parent, prevSibling, blockNode) => new UVRotate(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("uv_scale", (tree, parent, prevSibling, blockNode) => new UVScale(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("uv_translate", (tree, parent, prevSibling, blockNode) => new UVTranslate(tree, parent, prevSibling, blockNode));
      blockTypesLookup.Add("pose_ik_chain", (tree, parent, prevSibling, blockNode) => new PoseIKChain(tree, parent, prevSibling, blockNode));
    }

    #endregion statics

    /// <summary>
    /// Prepended to each IBlockVariable name when listing variables and when matching a requested
    /// name; with prefix "lib." a block named "arm" is found as "lib.arm".
    /// </summary>
    public string GlobalVarPrefix = "";
    public bool MessagesEnabled = true;
    public bool IsAlive = true;

    public List<BlocklyBlock> RootBlocks;
    /// <summary>
    /// Searched before root-block variables in GetTreeVariable; Stack enumeration starts at the
    /// top, so the most recently pushed entry with a given name wins.
    /// </summary>
    public Stack<BlocklyVariable> ScopeVariables; 
    public ConcurrentQueue<BlocklyEvent> queuedEvents;
    /// <summary>
    /// Set when reordering moves a BreakExecutionBlock; the next CalcAllDirtyBlocks reports a
    /// change once and clears it.
    /// </summary>
    public bool breakPointMoved;

    public BlocklyTree()
    {
      RootBlocks = new List<BlocklyBlock>();
      ScopeVariables = new Stack<BlocklyVariable>();
      queuedEvents = new ConcurrentQueue<BlocklyEvent>();
    }

    /// <summary>
    /// Null or blank XML gives an empty tree. Each child element of the document root becomes a
    /// root block, and the final sort assigns ExecutionIndex values from canvas position.
    /// </summary>
    public BlocklyTree(string xml) : this()
    {
      if(!string.IsNullOrWhiteSpace(xml))
      {
        var document = new XmlDocument();
        document.LoadXml(xml);

        foreach (XmlNode node in document.DocumentElement.Elements())
        {
          BlocklyBlock block = CreateBlockFrom(node, null, null, this);
          if(block != null)
          {
            RootBlocks.Add(block);
          }
        }

        OrderRootBlocksByXYPosition(true);
      }
    }

    /// <summary>
    /// An unrecognised type still yields a BlocklyTestBlock, so a block is returned for every node
    /// that has a type attribute.
    /// </summary>
    public static BlocklyBlock CreateBlockFrom(XmlNode blockNode, BlocklyBase parent, BlocklyBlock prevSibling, BlocklyTree tree)
    {
      string type = blockNode.Attribute("type")?.Value;

      BlocklyBlock block = null;
      CreateBlockFunc blockCreator;
      if (blockTypesLookup.TryGetValue(type.ToLower(), out blockCreator))
      {
        block = blockCreator(tree, parent, prevSibling, blockNode);
      }
      else
      {
        block = new BlocklyTestBlock(tree, parent, prevSibling, blockNode);
        // for now i will always create new blocks if i can't find the block in the list of known blocks;
        // if that happens, i need to add it to the specific xml runtime reader
      }
      return block;
    }
    
    /// <summary>
    /// Per-update entry point; it simply runs CalcAllDirtyBlocks.
    /// </summary>
    public bool Update(out bool changesRequireModelRefill)
    {
      return CalcAllDirtyBlocks(out changesRequireModelRefill);
    }

    /// <summary>
    /// Without a master the requested index is ignored and the whole tree is marked dirty from 0;
    /// with one, the master receives this tree's index and the block index and sets the dirty
    /// point.
    /// </summary>
    public void SetIsDirtyStartIndex(int index)
    {
      if(Master == null)
      {
        isDirtyStartIndex = 0;
        return;
      }
      Master.SetIsDirtyPoint(currentMasterIndex, index);
    }

    public bool CalcAllDirtyBlocks(out bool changesRequireModelRefill)
    {
      bool changesDetected = false;
      changesRequireModelRefill = false;

      //  When a break block is moved, we have to recalculate all the blocks because we can no longer trust the calculated
      //  cache, which may now break at a different state.
      if (breakPointMoved)
      {
        changesDetected = true;
        breakPointMoved = false;
      }

      //  Don't bother trying to update anything below the 'break' point.
      bool anyBreaksBeforeOrSelf = RootBlocks.Take(isDirtyStartIndex).OfType<BreakExecutionBlock>().Any();

      // The break check covers only blocks at indexes below the start index; if one of them is a
      // break block, nothing is recalculated. A negative start index makes Take return nothing
      // before it is clamped to 0.
      if (isDirtyStartIndex < RootBlocks.Count && !anyBreaksBeforeOrSelf)
      {
        if (isDirtyStartIndex < 0)
          isDirtyStartIndex = 0;

        // The loop variable is the field itself, so progress persists between calls. Example:
        // start 2 with a break block at 4 recalculates blocks 2 and 3 and leaves the index at 4.
        for (; isDirtyStartIndex < RootBlocks.Count; isDirtyStartIndex++)
        {
          BlocklyBlock block = RootBlocks[isDirtyStartIndex];
          if (block is BreakExecutionBlock)
            break;

          // A true result counts as a change; any changed block that asks for a model refill sets
          // the out flag for the whole pass.
          if (block.TryCalculateValues())
          {
            changesDetected = true;

            if (block.ChangesRequireModelRefill)
            {
              changesRequireModelRefill = true;
            }
          }
        }
      }

      return changesDetected;
    }

    /// <summary>
    /// Records the edited block, or its nearest block parent, on the master, then marks dirty from
    /// the RootSibling of its root. Master must be set. When RootSibling is null, no dirty point is
    /// set.
    /// </summary>
    public void PropagateIsDirty(BlocklyBase current)
    {
      Master.LastDirtyBlock = current.BlockSelfOrParent;
      Master.FirstTimeLastDirtyBlockSet = true;

      //  we only need to dirty things that are execute after the current root block
      var rootSibling = (current.RootParent as BlocklyBlock).RootSibling;
      if (rootSibling != null)
      {
        var index = rootSibling.ExecutionIndex;
        SetIsDirtyStartIndex(index);
      }
    }

    /// <summary>
    /// Scope variables return their stored Value; root variable blocks are checked in list order,
    /// so the earliest matching block wins and the block itself is returned. No match gives null.
    /// </summary>
    public virtual object GetTreeVariable(string variableName)
    {
      BlocklyVariable blockyVar = ScopeVariables.FirstOrDefault(sv => sv.Name == variableName);
      if (blockyVar != null)
      {
        return blockyVar.Value;
      }

      foreach (BlocklyBlock block in RootBlocks)
      {
        if (block is IBlockVariable && GlobalVarPrefix + (block as IBlockVariable).Name == variableName)
        {
          return block;
        }
      }
      return null;
    }

    /// <summary>
    /// Adds one entry per named variable block, carrying this tree's master index and the block's
    /// ExecutionIndex so TreeVariable.GetBlock can locate it later.
    /// </summary>
    public virtual void GetAllVariableNames(ref HashSet<TreeVariable> names)
    {
      foreach (BlocklyBlock block in RootBlocks)
      {
        var varBlocks = block as IBlockVariable;
        if (varBlocks != null && varBlocks.Name != NullVar && !string.IsNullOrWhiteSpace(varBlocks.Name))
        {
          var fullName = GlobalVarPrefix + varBlocks.Name;
          names.Add(new TreeVariable(currentMasterIndex, block.ExecutionIndex, fullName));
        }
      }
    }

    /// <summary>
    /// Neither ExecutionIndex nor the dirty point changes here; OrderRootBlocksByXYPosition does
    /// the renumbering. A negative index appends, and an index past Count makes List.Insert throw.
    /// </summary>
    public void AddRootBlock(BlocklyBlock block, int insertIndex = -1)
    {
      if (insertIndex >= 0)
      {
        RootBlocks.Insert(insertIndex, block);
      }
      else
      {
        RootBlocks.Add(block);
      }
      
    }

    /// <summary>
    /// Blocks after the removed one shift down a slot, so dirtiness starts at the removed index;
    /// their ExecutionIndex values are left as they were. A block not in the list is ignored.
    /// </summary>
    public void RemoveRootBlock(BlocklyBlock block)
    {
      int index = RootBlocks.IndexOf(block);
      if (index != -1)
      {
        RootBlocks.RemoveAt(index);
        SetIsDirtyStartIndex(index);
      }
    }

    
    /// <summary>
    /// Scans each root block with its descendants, in root order, and returns the first block with
    /// the Id, or null.
    /// </summary>
    public BlocklyBlock TryFindBlock(string id)
    {
      foreach (BlocklyBlock rootBlock in RootBlocks)
      {
        var rootFound = rootBlock.SelfAndDescendants.FirstOrDefault(b => b.Id == id);
        if(rootFound != null)
        {
          return rootFound;
        }
      }
      return null;
    }

    /// <summary>
    /// True only when the Id lookup lands on this same instance; a different block with the same Id
    /// found first gives false.
    /// </summary>
    public bool TryFindBlock(BlocklyBlock block)
    {
      return TryFindBlock(block.Id) == block;
    }

    /// <summary>
    /// Detaches from any previous master and shifts trees after it down, then inserts or appends
    /// into the new master and shifts trees after the insert point up. Example: trees A, B, C at 0,
    /// 1, 2; inserting D at 1 gives D 1, B 2, C 3. A null new master leaves the tree detached
    /// without marking it dirty; otherwise the whole tree is marked dirty from 0.
    /// </summary>
    public void AddToMasterTree(BlocklyMasterTree newMaster, ITreesContainerFileItem item, int? insertIndex = null)
    {
      if (Master != null)
      {
        int oldIndex = Master.Trees.IndexOf(this);
        Master.Trees.Remove(this);
        Master.TreeItems.Remove(this);
        // Trees after the removed one shift left, so their cached indices are decremented.
        if (oldIndex >= 0)
        {
          for (int i = oldIndex; i < Master.Trees.Count; i++)
          {
            Master.Trees[i].currentMasterIndex--;
          }
        }
        Master = null;
        currentMasterIndex = -1;
      }
      Master = newMaster;

      if(newMaster == null)
      {
        return;
      }

      if (insertIndex != null)
      {
        currentMasterIndex = insertIndex.Value;
        newMaster.Trees.Insert(insertIndex.Value, this);
        for (int i = insertIndex.Value+1; i < newMaster.Trees.Count; i++)
        {
          newMaster.Trees[i].currentMasterIndex++;
        }
      }
      else
      {
        currentMasterIndex = newMaster.Trees.Count;
        newMaster.Trees.Add(this);
      }

      // A TreeItems entry is made only when an item is given.
      if(item != null)
      {
        newMaster.TreeItems.Add(this, (ITreesContainerFileItem) item);
      }
      
      isDirtyStartIndex = 0;
    }



    /// <summary>
    /// Puts roots in reading order, by Y and then by X within each row, then renumbers
    /// ExecutionIndex and marks dirty from the first block whose position changed.
    /// </summary>
    public void OrderRootBlocksByXYPosition(bool setDirtyPoint)
    {
      // List.Sort is not stable, so blocks with equal Y may come out in any order; the row pass
      // below settles them by X.
      RootBlocks.Sort(RootBlockCompareY.Static);

      // fix each set of blocks that have the same Y value to sort those by X position
      for (int i = 0; i < RootBlocks.Count; i++)
      {
        var lhsPos = RootBlocks[i].Position;

        int numWithSameY = 1; // always compare first block, it'll order itself if out of order
        for (int j = i+1; j < RootBlocks.Count; j++)
        {
          var rhsPos = RootBlocks[j].Position;
          // A row starts at block i and takes following blocks while they are under 100 units
          // lower than block i and the direction from block i, as given by DirFromTo, has a
          // horizontal component of magnitude at least 0.6. The scan stops at the first block that
          // fails either test. Example: block i at Y 10 and the next at Y 115 ends the row.
          if (rhsPos.Y - lhsPos.Y >= 100f || Math.Abs(Vector2.Dot(lhsPos.DirFromTo(rhsPos), Vector2.UnitX)) < 0.6)
            break;
          numWithSameY++;
        }
        
        if (numWithSameY > 1)
        {
          RootBlocks.Sort(i, numWithSameY, RootBlockCompareX.Static);
        }
        // Skip past the row so its members are not used as row starts again.
        i += numWithSameY - 1;
      }

      // Blocks before the first changed index keep their position, so recalculation only has to
      // start there.
      int isDirtyIndex = -1;
      for (int i = 0; i < RootBlocks.Count; i++)
      {
        var block = RootBlocks[i];
        if (block.ExecutionIndex != i)
        {
          if (isDirtyIndex == -1)
            isDirtyIndex = i;
          block.ExecutionIndex = i;
          if (block is BreakExecutionBlock)
            breakPointMoved = true;
        }
      }

      if (setDirtyPoint && isDirtyIndex > -1)
        SetIsDirtyStartIndex(isDirtyIndex);
    }

    public override string ToString()
    {
      // The prefix text appears only when GlobalVarPrefix is non-empty.
      return $"Tree Id: 0, Name: {(string.IsNullOrEmpty(GlobalVarPrefix)? "" : $", Prefix: \"{GlobalVarPrefix}\"")}";
    }
  }

  /// <summary>
  /// Locates a variable block by tree index, block ExecutionIndex and full prefixed name.
  /// </summary>
  [Serializable]
  public class TreeVariable
  {
    public readonly int TreeIndex;
    public readonly int BlockIndex;
    public readonly string VarName;

    public TreeVariable(int treeIndex, int blockIndex, string varName)
    {
      TreeIndex = treeIndex;
      BlockIndex = blockIndex;
      VarName = varName;
    }

    /// <summary>
    /// Indexes are resolved against the project's master at call time; out-of-range indexes give
    /// null, and after trees or blocks are reordered they may point at a different block.
    /// </summary>
    public BlocklyBlock GetBlock()
    {
      var tree = CodeModel.Blockly.BProject.Instance.Master.Trees.ElementAtOrDefault(TreeIndex);
      if (tree == null)
        return null;

      return tree.RootBlocks.ElementAtOrDefault(BlockIndex);
    }

    public override string ToString()
    {
      return VarName;
    }
  }

  public class RootBlockCompareY : IComparer<BlocklyBlock>
  {
    public static RootBlockCompareY Static = new RootBlockCompareY();

    /// <summary>
    /// Orders ascending by Y; equal Y compares as 0.
    /// </summary>
    public int Compare(BlocklyBlock lhs, BlocklyBlock rhs)
    {
      var lhsV = lhs.Position;
      var rhsV = rhs.Position;
      if (lhsV.Y != rhsV.Y)
      {
        return lhsV.Y > rhsV.Y ? 1 : -1;
      }
      return 0;
    }
  }

  public class RootBlockCompareX : IComparer<BlocklyBlock>
  {
    public static RootBlockCompareX Static = new RootBlockCompareX();

    /// <summary>
    /// Orders ascending by X; equal X compares as 0.
    /// </summary>
    public int Compare(BlocklyBlock lhs, BlocklyBlock rhs)
    {
      var lhsV = lhs.Position;
      var rhsV = rhs.Position;
      if (lhsV.X != rhsV.X)
      {
        return lhsV.X > rhsV.X ? 1 : -1;
      }
      return 0;
    }
  }

  /// <summary>
  /// Name and value pair kept on ScopeVariables; Value stays null until assigned.
  /// </summary>
  public class BlocklyVariable
  {
    public string Name;
    public BlocklyBase Value;

    public BlocklyVariable(string name)
    {
      Name = name;
    }
  }
}
