/*
 * Records a parent bone name and a child bone name. Through SetBoneParent, it attaches a bone of
 * one pattern instance's rig to a bone of another's. The composition layer holds this block as its
 * bone input, and GetValue recalculates and returns the block itself for that purpose.
 */
using static CodeModel.Blockly.BProject;
using CodeModel.Blockly.Models._3d;
using CodeModel.Blockly.Models.Compose;
using SandboxLib.Foundations;
using SandboxLib.MathSpace;
using System;
using System.Linq;
using System.Xml;

namespace CodeModel.Blockly.Models
{
    public class ComposeRHSSetBoneParentBlock : BlocklyBlock, IComposeSetBoneParent
    {
        private string parentBoneName;
        private string childBoneName;

        public ComposeRHSSetBoneParentBlock(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node)
            : base(tree, parent, prevSibling, node)
        {
        }

        public override bool TryCalculateValues(object prevData)
        {
            foreach (var field in Fields)
            {
                var result = field.GetValue();
                if (!result.Success)
                    return FailurePoint_NoMsg();

                switch (field.Name)
                {
                    case "parentBone":
                        this.parentBoneName = (string)result.Result;
                        break;

                    case "childBone":
                        this.childBoneName = (string)result.Result;
                        break;

                    default:
                        throw new NotSupportedException();
                }
            }

            if (NextSibling != null)
                NextSibling.TryCalculateValues(prevData);

            return true;
        }

        public override Err<object> GetValue()
        {
            TryCalculateValues(null);
            return new Err<object>(this);
        }

        public bool SetBoneParent(PatternInstance baseLayer, PatternInstance layer)
        {
            // An empty name picks the first bone in the rig. Otherwise the first bone whose
            // originalBoneName matches exactly is used, so childBone "" takes the first bone of
            // layer's rig.
            var childBone = string.IsNullOrEmpty(childBoneName) ? layer.rig.EveryBone.FirstOrDefault() : layer.rig.EveryBone.FirstOrDefault(b => b.originalBoneName == childBoneName); 
            var parentBone = string.IsNullOrEmpty(parentBoneName) ? baseLayer.rig.EveryBone.FirstOrDefault() : baseLayer.rig.EveryBone.FirstOrDefault(b => b.originalBoneName == parentBoneName);
            // Nothing changes unless both bones are found; false tells the caller that the link
            // was not made.
            if (childBone == null || parentBone == null)
                return false;

            // The child from layer's rig now points to a bone in baseLayer's rig, which ties the
            // two rigs together.
            childBone.Parent = parentBone;
            return true;
        }
    }
}
