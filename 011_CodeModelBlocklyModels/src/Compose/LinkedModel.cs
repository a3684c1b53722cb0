/*
 * Gathers one pattern layer's meshes, rig and physics bodies into a model that other layers can
 * merge into, then turns it into a RenderModel. When physics is on, TryCreateRagdoll pairs each
 * body with the entity at the same list position. It checks that every body has a bone, then joins
 * each body to the nearest ancestor bone that also carries a body. Missing bones or bodies are
 * reported through the project's error dispatcher rather than thrown.
 */
using CodeModel.Blockly.Models._3d;
using CodeModel.Blockly.Models.Blocks;
using CodeModel.Blockly.Models.Physics;
using SandboxLib;
using SandboxLib.Cache;
using SandboxLib.MathSpace;
using SandboxLib.Render;
using SandboxLib.States;
using System;
using System.Collections.Generic;
using System.Linq;
using static CodeModel.Blockly.BProject;

namespace CodeModel.Blockly.Models.Compose
{
    public class LinkedModel
    {
        public readonly PatternLayer BaseLayer;
        public readonly List<RenderMesh> renderMeshes;
        public readonly ModelRig Rig;
        public readonly List<PhysicsBodyInfo> PhysicsBodies;
        public readonly List<BEPUphysics.Entities.Entity> PhysicsEntities;

        public LinkedModel(PatternLayer baseLayer)
        {
            BaseLayer = baseLayer;
            renderMeshes = new List<RenderMesh>();
            Rig = new ModelRig(BaseLayer.Block);
            Rig.AddRig(BaseLayer.rig, null);
            // The bodies are copied into a new list, so later merges append to this model's list
            // and not to the pattern instance's list.
            PhysicsBodies = new List<PhysicsBodyInfo>(baseLayer.PatternInstance.PhysicsBodies);
            PhysicsEntities = new List<BEPUphysics.Entities.Entity>();
            // A null entity list leaves this list empty. If the layer has bodies, the counts then
            // differ and TryCreateRagdoll returns null.
            if (baseLayer.PhysicsEntities != null) PhysicsEntities.AddRange(baseLayer.PhysicsEntities);

        }

        public RenderModel ToRenderModel(bool physicsOn)
        {
            RagdollTemplate ragdoll = null;
            if (physicsOn)
            {
                // Without physics the ragdoll stays null, and RenderModel then takes the first
                // entity, if any, as a single collision mesh.
                ragdoll = TryCreateRagdoll(PhysicsBodies, PhysicsEntities, Rig.EveryBone);
                
            }
            return new RenderModel(renderMeshes, Rig, ragdoll, PhysicsEntities);
        }



        public static RagdollTemplate TryCreateRagdoll(List<PhysicsBodyInfo> bodies, List<BEPUphysics.Entities.Entity> entities, IEnumerable<ModelRigBone> bones)
        {
            // Bodies and entities are paired by index, so a count mismatch returns null without
            // reporting any error.
            if (bodies.Count != entities.Count)
            {
                return null;
            }
            foreach (var b in bodies)
            {
                // A single body without a bone aborts the whole ragdoll after one error is
                // dispatched.
                if (b.Bone == null)
                {
                    BProject.Instance.DispatchError(new BlockErrorItem(b.instance.PatternInstance.pattern.Block, BlockErrorType.Error, $"Physics Body Bone not found on {b.instance.PatternInstance.pattern.Name}", $"Check the bone you have attached the physics body to exists"));
                    return null;
                }
            }


            var ragdoll = new RagdollTemplate(entities, bodies, bones);
            // Groups the body and entity pairs by bone; only the first pair for each bone is used
            // when joints are made below.
            var groupedBodies = bodies.Select((b, i) => new { body = b, entity = entities[i] }).GroupByDictionary(b => b.body.Bone, b => b);

            for (int i = 0; i < bodies.Count; i++)
            {
                // Bodies on a bone with no parent get no joint. Example: bones hip > spine >
                // chest, with bodies on hip and chest only. Chest's parent spine has no body, so
                // the walk goes on to hip, and the chest body is joined to the hip body.
                var childBone = bodies[i].Bone;
                var boneInChain = bodies[i].Bone.Parent;
                if (boneInChain != null)
                {
                    // walk the chain up to the next available parent
                    var parentA = groupedBodies.LookupOrDefault(childBone)?.FirstOrDefault();
                    var parentBone = groupedBodies.LookupOrDefault(boneInChain)?.FirstOrDefault();

                    if (parentA == null)
                    {
                        BProject.Instance.DispatchError(new BlockErrorItem(bodies[i].instance.PatternInstance.pattern.Block, BlockErrorType.Error, $"Physics Body not found for bone {childBone.originalBoneName}", $"Check bone has physics body"));
                    }
                    else if (parentBone == null)
                    {
                        // If no ancestor has a body, this body is left without a joint and no
                        // error is raised.
                        for (var parentBonChainA = boneInChain.Parent; parentBonChainA != null; parentBonChainA = parentBonChainA.Parent)
                        {
                            parentBone = groupedBodies.LookupOrDefault(parentBonChainA)?.FirstOrDefault();
                            if (parentBone != null) break;
                        }
                        if (parentBone != null)
                        {
                            ragdoll.AddJoint(parentA.body, parentA.entity, parentBone.body, parentBone.entity);
                        }

                    }
                    else
                    {
                        ragdoll.AddJoint(parentA.body, parentA.entity, parentBone.body, parentBone.entity);

                    }

                }
            }
            return ragdoll;
        }
       


    }
}
