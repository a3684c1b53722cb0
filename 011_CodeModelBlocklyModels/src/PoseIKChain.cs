/*
 * Block holding an IK target vector and a PoseBuilder. TryCalculateValues reports success without
 * reading fields or visiting siblings.
 */
using CodeModel.Blockly;
using Ode.Animation;
using SandboxLib.Foundations;
using System.Xml;

namespace CodeModel.Blockly.Models
{
    public class PoseIKChain : BlocklyBlock
    {
        public Microsoft.Xna.Framework.Vector3 vectorTarget;
        public Ode.Animation.PoseBuilder pose;

        public PoseIKChain(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node)
            : base(tree, parent, prevSibling, node, 1)
        {
            Clear();
        }

        public void Clear()
        {
        }

        public override bool TryCalculateValues(object prevData)
        {
            return true;
        }

        public override Err<object> GetValue()
        {
            // Returns pose as it stands, which is null unless something has assigned the public
            // field.
            return new Err<object>(pose);
        }
    }
}
