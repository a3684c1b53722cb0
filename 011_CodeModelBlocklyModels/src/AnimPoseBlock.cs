/*
 * Wraps rig bones for posing and defines the block that holds a named pose variable. ModelRigBone
 * keeps a wrapped ODEBone in step with its own parent link and layer transform. AnimPoseBlock
 * reads its pose name and model name from its fields and binds variable slot 0 to the named
 * pattern or compose block. It then runs its chain of next blocks with itself as prevData, and
 * those blocks add themselves to PoseTransforms. CreatePose later replays that list onto a fresh
 * PoseBuilder.
 */
using CodeModel.Blockly.Models.Compose;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Newtonsoft.Json.Linq;
using Ode.Animation;
using Ode.Model;
using SandboxLib;
using SandboxLib.Cache;
using SandboxLib.Foundations;
using SandboxLib.MathSpace;
using SandboxLib.Utils;
using System;
using System.Collections.Generic;
using System.Xml;

namespace CodeModel.Blockly.Models
{
    [Serializable]
    public class ModelRigBone
    {
        public readonly string originalBoneName;
        public readonly ODEBone OdeBone;
        public readonly bool IsVirtual;

        [System.Xml.Serialization.XmlIgnore]
        private ModelRigBone parent;
        public ModelRigBone Parent
        {
            get { return parent; }
            set
            {
                parent = value;
                // Setting Parent also re-links the wrapped ODEBone, which keeps the two
                // hierarchies matched; assigning null detaches the ODEBone from any parent bone.
                OdeBone.ParentBone = parent?.OdeBone;
            }
        }

        public SRTMatrix LayerTransform = SRTMatrix.Identity;

        public ModelRigBone() { }

        public ModelRigBone(Vector3 position, string boneName, Vector3 boneMainAxis, bool isVirtual)
        {
            this.originalBoneName = boneName;
            OdeBone = new ODEBone { Name = boneName };
            // The tail is the head offset by ODEBone.RotationReferenceDir, so each new bone starts
            // out pointing along that reference direction; boneMainAxis is passed straight to
            // SetHeadTail.
            OdeBone.SetHeadTail(position, position + ODEBone.RotationReferenceDir, boneMainAxis);
            this.IsVirtual = isVirtual;
        }

        public void SetWorld(ref SRTMatrix newWorld)
        {
            // The stored LayerTransform and the ODEBone's transform modifier receive the same
            // matrix.
            LayerTransform = newWorld;
            OdeBone.SetTransformMod(newWorld);
        }
    }
    public class AnimPoseBlock : BlocklyBlock, IBlockVariable
    {
        public string Name { get; set; }

        public string modelName;

        public List<IPoseComponent> PoseTransforms;

        public AnimPoseBlock(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node)
            : base(tree, parent, prevSibling, node, 1)
        {
            PoseTransforms = new List<IPoseComponent>();
        }

        public override bool TryCalculateValues(object prevData)
        {
            // Results of the previous run are cleared first, so a run that fails or warns part-way
            // leaves no stale name, model or transforms behind.
            Name = null;
            PoseTransforms.Clear();

            this.modelName = null;

            foreach (var field in Fields)
            {
                var v_ = field.GetValue();
                if (v_.Success == false)
                    return FailurePoint_NoMsg();

                switch (field.Name)
                {
                    case "poseVar":
                        this.Name = (string)v_.Result;
                        break;
                    case "model":
                        modelName = (string)v_.Result;
                        break;
                    default:
                        // Any field name other than these two throws instead of being ignored.
                        throw new NotSupportedException();
                }
            }

            // "_" means no model is chosen; this is a warning rather than a failure, and the
            // blocks below are not evaluated.
            if (modelName == "_")
                return WarningPoint_NoMsg();

            // Slot 0 is the only slot, from the count of 1 given to the base constructor;
            // AddOrUpdateVariable drops any old back-reference before binding the new block.
            BlocklyBlock refModelOrPattern = AddOrUpdateVariable<BlocklyBlock>(0, modelName);
            if (refModelOrPattern == null)
                return WarningPoint("Model not found", "Check the pattern or compose block still exists");

            if (refModelOrPattern is PatternExtrudeProcessVarBlock == false
                && refModelOrPattern is ComposeVarBlock == false)
                return WarningPoint("Invalid Model", "Choose a pattern or compose block");

            // Next blocks receive this pose as prevData, which is how transform blocks find
            // PoseTransforms to append to; their return value is ignored here.
            if (NextSibling != null)
                NextSibling.TryCalculateValues(this);

            // The selection is flagged only after PoseTransforms has been refilled by the chain
            // above.
            if (this == BProject.UserSelection.SelectedPoseBlock)
            {
                BProject.UserSelection.SetSelectedAnimPoseIsDirty();
            }

            return true;
        }

        public override Err<object> GetValue()
        {
            return new Err<object>(null);
        }

        public BlocklyBlock GetModelBlock()
        {
            // Null when slot 0 is empty or its value is not a block.
            return Variables[0]?.Value as BlocklyBlock;
        }

        public PoseBuilder CreatePose(List<ODEBone> bones)
        {
            PoseBuilder pose = new PoseBuilder();
            // Transforms are applied in list order, which is the order their blocks sit in the
            // chain below this pose.
            for (int i = 0; i < PoseTransforms.Count; i++)
            {
                PoseTransforms[i].AddPoseTransform(pose, bones);
            }
            return pose;
        }
    }
}
