/*
 * Builds links between rig bones and physics entities so a ragdoll can copy poses in both
 * directions. The constructor first records, for each body and entity pair, the entity transform
 * relative to that bone's rest transform. It then attaches bones without a body to the entity of
 * their nearest linked ancestor. AddJoint connects two entities with a ball socket and tight swing
 * and twist limits in the shared physics world. SetEntitiesPositions pushes a model pose onto the
 * entities, and SetBonesPositions reads the simulated entities back into the pose, applying the
 * same stored offsets inverted.
 */
using BEPUphysics;
using BEPUphysics.Constraints.TwoEntity;
using BEPUphysics.Constraints.TwoEntity.Joints;
using BEPUphysics.Constraints.TwoEntity.JointLimits;
using BEPUphysics.Entities;
using BEPUutilities;
using CodeModel.Blockly.Models.Physics;

using Microsoft.Xna.Framework;

using Ode.Model;

using SandboxLib;
using SandboxLib.MathSpace;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;


namespace CodeModel.Blockly.Models
{
    /// <summary>
    /// One bone-to-entity link: offset is the entity transform measured against the bone's rest
    /// global transform, and canSetEntityPos marks a link that is allowed to move the entity from
    /// the pose.
    /// </summary>
    [Serializable]
    public class RagBone
    {
        public readonly ModelRigBone bone;
        /// <summary>
        /// XmlIgnore excludes the entity from XML serialization, so a deserialized link has no
        /// entity.
        /// </summary>
        [XmlIgnore]
        public readonly Entity entity;
        public readonly BoneLocalMatrix offset;
        public readonly bool canSetEntityPos;

        public RagBone()
        {

        }

        public RagBone(ModelRigBone bone, Entity entity, BoneLocalMatrix offset, bool canSetEntityPos)
        {
            this.bone = bone;
            this.entity = entity;
            this.offset = offset;
            this.canSetEntityPos = canSetEntityPos;
        }
    }

    [Serializable]
    public class RagdollTemplate : IRagdollTemplate
    {
        public readonly List<RagBone> ragbones;

        public RagdollTemplate()
        {

        }

        /// <summary>
        /// bodies and entities are parallel lists read by the same index, so entities needs at
        /// least bodies.Count items; bones should list every rig bone that is meant to end up
        /// linked.
        /// </summary>
        public RagdollTemplate(List<Entity> entities, List<PhysicsBodyInfo> bodies, IEnumerable<ModelRigBone> bones)
        {

            ragbones = new List<RagBone>(entities.Count);
            // Starts as every bone and loses each one that a body claims; whatever remains must be
            // derived from a parent.
            HashSet<ModelRigBone> mrbSet = new HashSet<ModelRigBone>(bones);
            Dictionary<ModelRigBone, RagBone> mrbLookup = new Dictionary<ModelRigBone, RagBone>();
            
            for (int i = 0; i < bodies.Count; i++)
            {
                PhysicsBodyInfo body = bodies[i];
                Entity entity = entities[i];
                // A null pair, like a zero or NaN offset below, ends the whole constructor, so
                // later bodies and the ancestor pass are skipped and ragbones keeps only what was
                // added so far.
                if (body == null || entity == null)
                    return;

                WorldMatrix entityWM = new WorldMatrix(entity.WorldTransform);
                BoneLocalMatrix diff = entityWM.ToBoneLocal(body.Bone.OdeBone.GlobalWorld.Transform.ToInverseWorld());

                if (diff.value.IsZeroOrNaN())
                    return;

                RagBone rb = new RagBone(body.Bone, entity, diff, true);
                ragbones.Add(rb);
                // A bone claimed by two bodies gets two links in ragbones, but only the first one
                // is used as the parent for derived bones.
                if (mrbLookup.ContainsKey(body.Bone) == false)
                {
                    mrbLookup.Add(body.Bone, rb);
                    mrbSet.Remove(body.Bone);
                }

            }

            if (mrbSet.Count > 0)
            {
                List<ModelRigBone> toProcess = new List<ModelRigBone>(mrbSet);
                int pcount;

                // Each pass links bones whose parent already has a link, and new links count for
                // later bones in the same pass. Example: hip has a body, spine and chest do not,
                // and toProcess is [chest, spine]; the first pass skips chest and links spine, and
                // the second links chest to the hip entity. Passes stop when the list empties or a
                // pass removes nothing, so root bones and bones with no linked ancestor stay
                // unlinked.
                do
                {
                    pcount = toProcess.Count;
                    for (int i = 0; i < toProcess.Count; i++)
                    {
                        ModelRigBone mrb = toProcess[i];
                        if (mrb.Parent != null)
                        {
                            if (mrbLookup.TryGetValue(mrb.Parent, out RagBone rb) == true)
                            {
                                WorldMatrix entityWM = new WorldMatrix(rb.entity.WorldTransform);
                                // The offset is measured against the parent's entity, so the
                                // derived bone follows that entity rigidly.
                                BoneLocalMatrix diff = entityWM.ToBoneLocal(mrb.OdeBone.GlobalWorld.Transform.ToInverseWorld());

                                RagBone newRb = new RagBone(mrb, rb.entity, diff, false); // it's important that only one entity has this set to true! (most likely the last one in the chain)
                                ragbones.Add(newRb);
                                mrbLookup.Add(mrb, newRb);

                                // Stepping i back keeps the element that shifted into slot i from
                                // being skipped.
                                toProcess.RemoveAt(i);
                                i--;
                            }
                        }
                    }
                }
                while (toProcess.Count > 0 && toProcess.Count < pcount);

            }

        }

        /// <summary>
        /// Adds new joints to the global physics world and constraint drawer on every call; nothing
        /// is kept in ragbones.
        /// </summary>
        public void AddJoint(PhysicsBodyInfo childBody, Entity childEntity, PhysicsBodyInfo parentBody, Entity parentEntity)
        {
            var joints = new List<Joint>();

            var centerJoint = new BallSocketJoint(parentEntity, childEntity, childBody.Bone.OdeBone.GlobalHead);
            joints.Add(centerJoint);

            // The joint axis runs from the parent head to the child head, falling back to the
            // entity centres when the heads coincide; with no usable axis, only the ball socket
            // and the bone-axis twist limits are added.
            Vector3 dir = Vector3Ext.DirFromTo(parentBody.Bone.OdeBone.GlobalHead, childBody.Bone.OdeBone.GlobalHead);
            if (dir.IsZeroOrNaN() == true)
                dir = Vector3Ext.DirFromTo(parentEntity.Position, childEntity.Position);

            if (dir.IsZeroOrNaN() == false)
            {
                // Both swing radii are 0.01π rad (about 1.8°), and the twist limits have zero
                // range, so the joint is held nearly rigid.
                var swingLimit = new BEPUphysics.Constraints.TwoEntity.JointLimits.EllipseSwingLimit(parentEntity, childEntity, dir, (float)(Math.PI * 0.01d), (float)(Math.PI * 0.01d));
                joints.Add(swingLimit);

                var twistLimit = new TwistLimit(parentEntity, childEntity, dir, dir, 0, 0);
                joints.Add(twistLimit);
            }

            // Extra zero-range twist limits run around the parent bone axis (head to tail) and the
            // child bone axis; each is skipped when that bone has no length.
            Vector3 a = Vector3Ext.DirFromTo(parentBody.Bone.OdeBone.GlobalHead, parentBody.Bone.OdeBone.GlobalTail);
            if (a.IsZeroOrNaN() == false)
            {
                var twistLimitA = new TwistLimit(parentEntity, childEntity, a, a, 0, 0);
                joints.Add(twistLimitA);
            }

            Vector3 c = Vector3Ext.DirFromTo(childBody.Bone.OdeBone.GlobalHead, childBody.Bone.OdeBone.GlobalTail);
            if (c.IsZeroOrNaN() == false)
            {
                var twistLimitC = new TwistLimit(parentEntity, childEntity, c, c, 0, 0);
                joints.Add(twistLimitC);
            }

            var pw = BProject.PhysicsWorld;
            foreach (var join in joints)
            {
                pw.Add(join);
                BProject.ConstraintDrawer.Add(join);
            }
        }

        /// <summary>
        /// Sets each linked bone's pose to inverse(offset) times the entity transform, which undoes
        /// the offset used by SetEntitiesPositions; derived bones read their shared ancestor
        /// entity. Needs ragbones filled by the three-argument constructor.
        /// </summary>
        public void SetBonesPositions(ODEModelInstance model)
        {
            for (int i = 0; i < ragbones.Count; i++)
            {
                RagBone rb = ragbones[i];
                model.pose[rb.bone.OdeBone.FlattenIndex] = (rb.offset.ToInverse().value) * rb.entity.WorldTransform;
            }
        }

        public void SetEntitiesPositions(ODEModelInstance model)
        {
            for (int i = 0; i < ragbones.Count; i++)
            {
                RagBone rb = ragbones[i];
                if (rb.canSetEntityPos == false) // there can be only 1!
                    continue;

                // Only links created from a body drive an entity; derived links share that entity
                // and would overwrite it.
                rb.entity.WorldTransform = rb.offset.value * model.pose[rb.bone.OdeBone.FlattenIndex];
            }
        }

    }

}
