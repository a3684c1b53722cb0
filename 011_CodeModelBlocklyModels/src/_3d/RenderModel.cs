/*
 * Holds the finished meshes, rig and physics data of a composed model, and draws its edge and seam
 * line buffers. CreateOdeModel builds an ODE model instance from the meshes, the rig's flattened
 * bones and the ragdoll, replacing any earlier instance while holding the lock the caller passes
 * in. Both render methods hold the selection's update-render lock while they draw. Dispose
 * releases the ODE model and then each render mesh.
 */
using BEPUphysics.Entities;
using BEPUphysics.Entities.Prefabs;
using BEPUutilities;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using CodeModel.Blockly.Models.Compose;
using SandboxLib.MathSpace;
using SandboxLib.Animation;
using SandboxLib.Render;
using SandboxLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using SandboxLib.Cache;
using Ode.Model;
using FileFolderTreeview.Models;
using SandboxLib.States;
using static CodeModel.Blockly.BProject;
using CodeModel.Blockly.Models.Blocks;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace CodeModel.Blockly.Models._3d
{
    public class RenderModel : IDisposable
    {
        public readonly ModelRig Rig;
        public readonly RagdollTemplate Ragdoll;
        public readonly List<Entity> PhysicsBodies;
        public List<RenderMesh> renderMeshes;
        public ODEModelInstance odeModel;
        public Entity singleCollisionMesh;
        public Microsoft.Xna.Framework.Vector3 singleCollisionOffset;

        public RenderModel(List<RenderMesh> renderMeshes, ModelRig rig, RagdollTemplate ragdoll, List<Entity> physicsBodies)
        {
            this.renderMeshes = renderMeshes;
            this.Rig = rig;
            Ragdoll = ragdoll;
            PhysicsBodies = physicsBodies;
            // With no ragdoll, the first entity becomes the single collision mesh and its negated
            // position is stored. Example: an entity at (0, 2, 0) gives an offset of (0, -2, 0).
            if (Ragdoll == null && physicsBodies != null && physicsBodies.Count > 0)
            {
                singleCollisionMesh = physicsBodies.First();
                singleCollisionOffset = -singleCollisionMesh.Position;
            }


        }
        public void CreateOdeModel(IGCFreeOwner owner, object updateRenderLock)
        {
            lock (updateRenderLock)
            {
                // The earlier ODE model is disposed and cleared before the new one is built, so
                // repeated calls do not keep old instances alive.
                if (odeModel != null)
                {
                    odeModel.Dispose();
                    odeModel = null;
                }
                var bones = Rig.CreateOdeBonesFlattenedList();
                var mat = WorldMatrix.Identity;
                // Passes an identity world matrix, which the static builder stores on the new
                // instance.
                odeModel = StaticCreateOdeModel(owner, renderMeshes, bones, Ragdoll, ref mat);

            }
        }

        public static ODEModelInstance StaticCreateOdeModel(IGCFreeOwner owner, List<RenderMesh> renderMeshes, List<ODEBone> bones, IRagdollTemplate Ragdoll, ref WorldMatrix world)
        {
            var myOdeModel = new ODEModel();
            for (int i = 0; i < renderMeshes.Count; i++)
            {
                // Each render mesh first builds its own ODE meshes, which are then added to the
                // model in mesh order.
                renderMeshes[i].CreateOdeMeshes(owner);
                for (int j = 0; j < renderMeshes[i].odeMeshes.Count; j++)

                {
                    myOdeModel.Meshes.Add(renderMeshes[i].odeMeshes[j]);

                }
            }
            var myOdeModelInstance = (ODEModelInstance)myOdeModel.GetInstance(WorldMatrix.Identity, null);
            // A failed instance cast yields null, which leaves odeModel null in CreateOdeModel.
            if (myOdeModelInstance == null) return null;
            myOdeModelInstance.OdeType.FlattenedBoneList = bones;
            myOdeModelInstance.OdeType.UpdateBindPose();
            myOdeModelInstance.SetPose();
            myOdeModelInstance.Ragdoll2 = Ragdoll;
            myOdeModelInstance.world = world;
            return myOdeModelInstance;

        }

        public void RenderEdges(IMessageRenderer r)
        {
            lock (BProject.UserSelection.UpdateRenderLock)
            {
                for (int i = 0; i < renderMeshes.Count; i++)
                {
                    var edge = renderMeshes[i].edgeBuffer;
                    // Meshes with no edge buffer, or an empty one, are skipped without changing
                    // any renderer state.
                    if (edge == null || edge.VertexCount <= 0) continue;
                    r.SetShaderVariant(ShaderVariants._PositionColor);
                    // Each mesh is drawn with its own world transform.
                    r.ShaderGlobal_World = renderMeshes[i].world.Transform.TransformMat;
                    r.Device.SetVertexBuffer(edge);
                    var effect = r.GetShaderEffectToDrawWith();
                    for (int pass = 0; pass < effect.CurrentTechnique.Passes.Count; pass++)
                    {
                        effect.CurrentTechnique.Passes[pass].Apply();

                        // A line list uses two vertices per line, so 10 vertices draw 5 lines;
                        // integer division drops an odd trailing vertex.
                        r.Device.DrawPrimitives(
                           PrimitiveType.LineList,
                           0,
                           edge.VertexCount / 2
                           );
                    }
                }
            }
        }

        public void RenderSeams(IMessageRenderer r)
        {
            lock (BProject.UserSelection.UpdateRenderLock)
            {
                for (int i = 0; i < renderMeshes.Count; i++)
                {
                    var buffer = renderMeshes[i].seamBuffer;
                    if (buffer == null || buffer.VertexCount <= 0) continue;
                    r.SetShaderVariant(ShaderVariants._PositionColor);
                    r.ShaderGlobal_World = renderMeshes[i].world.Transform.TransformMat;

                    // Seams are drawn opaque with default depth and the wireframe bias rasterizer
                    // state. These states are applied through WithStates around the shader passes.
                    r.WithStates(BlendState.Opaque, DepthStencilState.Default, RasterizerStates.WireFrameBias, () =>
                    {
                        r.EachShaderPassApply(() =>
                        {

                            r.Device.SetVertexBuffer(buffer);
                            r.Device.DrawPrimitives(
                               PrimitiveType.LineList,
                               0,
                               buffer.VertexCount / 2
                               );
                        });
                    });

                }
            }
        }


        /// <summary>
        /// Frees the GPU buffers and meshes of a model that is replaced; the ODE model holds the
        /// same meshes, which a second dispose leaves alone.
        /// </summary>
        public void Dispose()
        {
            odeModel?.Dispose();
            // Clearing the field means a later CreateOdeModel or Dispose call does not dispose the
            // same ODE model again.
            odeModel = null;
            renderMeshes?.ForEach(mesh => mesh.Dispose());
        }
    }
}
