/*
 * Attaches a physics body of a chosen collision shape to a named rig bone, in two stages.
 * TryCalculateValues, given the PatternProcess, reads the bone name, collision type and optional
 * right-hand transform. It queues an AddPhysicsBodyItem that refers back to this block.
 * AddPhysicsBody, the IPhysicsBody member, later receives a bone and run context and builds the
 * body from the fields stored in that first stage. With no earlier calculation, collisionType is
 * null and only an error is dispatched. Each body is added to the run instance's PhysicsBodies
 * with a transform built from the right-hand chain.
 */
using CodeModel.Blockly.Models.Compose;
using CodeModel.Blockly.Models.Physics;
using Microsoft.Xna.Framework;
using SandboxLib;
using SandboxLib.Foundations;
using SandboxLib.MathSpace;
using System;
using System.Xml;

namespace CodeModel.Blockly.Models
{
    public class PhysicsAddToBoneBlock : BlocklyBlock, IPhysicsBody, IHasRightConnection
    {
        /// <summary>
        /// The process from the last calculation; the queued item goes into its Items.
        /// </summary>
        private PatternProcess process;
        private string boneName;
        private string collisionType;
        private ITransform rhs;

        public PhysicsAddToBoneBlock(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node)
            : base(tree, parent, prevSibling, node, 1)
        {
        }

        public override bool TryCalculateValues(object prevData)
        {
            process = prevData as PatternProcess;
            if (process == null)
                return WarningPoint_NoMsg();

            // Cleared on each run so inputs that were removed do not keep old values.
            boneName = null;
            collisionType = null;
            rhs = null;

            foreach (var f in Fields)
            {
                var fieldResult = f.GetValue();
                if(!fieldResult.Success)
                    return FailurePoint_NoMsg();

                // Field names not listed here are ignored without error.
                switch (f.Name)
                {
                    case "availableBones":
                        boneName = (string)fieldResult.Result;
                        break;
                    case "collisiontype":
                        collisionType = (string)fieldResult.Result;
                        break;
                    case "rhs":
                        // A right-hand value that is not a transform leaves rhs unset, and the
                        // body then uses an untouched SRTContainer.
                        if (fieldResult.Result is ITransform)
                            rhs = (ITransform)fieldResult.Result;
                        break;
                }
            }

            // "_" is treated the same as no bone selected.
            if (boneName == null || boneName == "_")
                return WarningPoint("No bone specified", "Select a bone to attach this physics body to");

            // The item holds this block, so the later AddPhysicsBody call reads the fields stored
            // here.
            AddPhysicsBodyItem addPhysicsItem = new AddPhysicsBodyItem(boneName, this);
            process.Items.Add(addPhysicsItem);

            if (NextSibling != null)
                NextSibling.TryCalculateValues(prevData);

            return true;
        }

        public override SandboxLib.Foundations.Err<object> GetValue()
        {
            return new Err<object>(null, false);
        }

        public void InsertRightConnection(BlocklyBlock block)
        {
            InsertValueChild("rhs", block);
        }

        public void AddPhysicsBody(ModelRigBone bone, PatternRunContext context)
        {
            // Problems are dispatched as block errors rather than thrown, and no body is added.
            if (bone == null)
            {
                BProject.Instance.DispatchError(
                    new Models.Blocks.BlockErrorItem(this, Models.Blocks.BlockErrorType.Error,
                        $"Physics failed to attach to '{boneName}'. Bone not found", $"Ensure this bone exists on the pattern"));
                return;
            }

            if (collisionType == null)
            {
                BProject.Instance.DispatchError(
                    new Models.Blocks.BlockErrorItem(this, Models.Blocks.BlockErrorType.Error,
                        "No collision type specified"));
                return;
            }

            // The transform starts at its defaults, and any right-hand chain adjusts it; an offset
            // block, for example, adds its translation.
            SRTContainer transformContainer = new SRTContainer();
            rhs?.SetTransform(transformContainer, context.layer);

            // Matching is done in lower case, so "Sphere" also matches; a value other than these
            // four adds no body and reports nothing.
            switch (collisionType.ToLower())
            {
                case "sphere":
                    AddSphereBody(bone, context, transformContainer);
                    break;
                case "capsule":
                    AddCapsuleBody(bone, context, transformContainer);
                    break;
                case "box":
                    AddBoxBody(bone, context, transformContainer);
                    break;
                case "convexhull":
                    AddConvexHullBody(bone, context, transformContainer);
                    break;
            }
        }

        public void AddSphereBody(ModelRigBone bone, PatternRunContext context, SRTContainer transformContainer)
        {
            // Each shape helper builds its info from the bone, the current layer and the
            // transform, then appends it to the instance's body list.
            var physics = new PhysicsSphereInfo(bone, context.layer, transformContainer);
            context.instance.PhysicsBodies.Add(physics);
        }

        public void AddCapsuleBody(ModelRigBone bone, PatternRunContext context, SRTContainer transformContainer)
        {
            var physics = new PhysicsCapsuleInfo(bone, context.layer, transformContainer);
            context.instance.PhysicsBodies.Add(physics);
        }

        public void AddBoxBody(ModelRigBone bone, PatternRunContext context, SRTContainer transformContainer)
        {
            var physics = new PhysicsBoxInfo(bone, context.layer, transformContainer);
            context.instance.PhysicsBodies.Add(physics);
        }

        public void AddConvexHullBody(ModelRigBone bone, PatternRunContext context, SRTContainer transformContainer)
        {
            // 90 degrees, about 1.571 radians, is passed to the mesh body as its rotation total.
            float totalRotation = 90;
            var physics = new PhysicsMeshInfo(bone, context.layer, MathHelper.ToRadians(totalRotation), transformContainer);
            context.instance.PhysicsBodies.Add(physics);
        }
    }
}
