/*
 * Turns a pattern layer's geometry into a physics shape for one rig bone. GetBoneLocalBuffer
 * re-runs the pattern and moves its vertices into the bone's frame. CreateBEPURigidBody builds a
 * BEPU convex hull from those vertices, falls back to a mobile mesh, and places the result at the
 * bone's global world. ToUnityClass packages the same geometry as a mesh ragdoll bone. Both return
 * null when the bone has zero physics scale, and the rigid body is also null when no shape can be
 * built.
 */
using BEPUphysics.Entities;
using BEPUphysics.Entities.Prefabs;
using BEPUutilities;
using BEPUphysicsDrawer.Models;
using CodeModel.RagdollUnityClasses;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Ode.Model;
using CodeModel.Blockly.Models.Blocks;
using CodeModel.Blockly.Models.Compose;
using SandboxLib;
using SandboxLib.MathSpace;
using SandboxLib.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CodeModel.Blockly.Models.Physics
{
    public class PhysicsMeshInfo : PhysicsBodyInfo
    {
        /// <summary>
        /// Curve angle override passed to the pattern when its geometry is regenerated.
        /// </summary>
        public readonly float radiansChange;

        public override Vector3 Size
        {
            get
            {
                return Vector3.One;
            }
        }

        public PhysicsMeshInfo(ModelRigBone bone, PatternLayer instance, float radiansChange, SRTContainer transformContainer)
            : base(bone, instance, transformContainer)
        {
            this.radiansChange = radiansChange;
        }

        private AdjMeshBuffer GetBoneLocalBuffer(bool useBoneCenter)
        {
            var physicsScale = Bone.OdeBone.PhysicsGlobalWorld.scale;

            //check for zero scale (bvh bones with no maxis will be zero'd from instantiation)
            if(physicsScale.LengthSquared() == 0f)
            {
                return null;
            }

            // Example: if the rotated vector is (-1,2,1), the first sign product gives (1,2,1),
            // and taking the signs of a physicsScale of (2,-1,1) then gives (1,-2,1).
            var worldScale = Vector3.Transform(physicsScale, Matrix.CreateFromQuaternion(Bone.OdeBone.OriginalWorld.rotation));
            worldScale = worldScale * worldScale.Sign() * physicsScale.Sign(); //keep direction while applying original sign

            // The pattern is run again with the curve override and the layer's options, and the
            // result is disposed in finally whether or not conversion succeeds.
            var p = instance.PatternInstance.pattern.Run(overrideCurveRadians: radiansChange, options: instance.Layer_Options);
            try
            {
                // The bone-centre or bone-origin world is inverted to bring the geometry into bone
                // space, with its scale multiplied by worldScale and its translation by
                // physicsScale.
                var inv = useBoneCenter ? Bone.OdeBone.OriginalWorldCenter : Bone.OdeBone.OriginalWorld;

                inv.Invert();
                inv.scale = inv.scale * worldScale;
                inv.translation = inv.translation * physicsScale;
                p.ApplyTransformToSelfAndDescendants(ref inv);

                return p.PatternInstance.ToAdjacencyModel(p).ToBuffer(true);
            }
            finally
            {
                p?.Dispose();
            }
        }

        /// <summary>
        /// Returns null when BEPU cannot build a hull from these vertices; the error is reported on
        /// the pattern's block unless showError is false.
        /// </summary>
        private ConvexHull GetConvexHull(List<Vector3> vertices, bool showError = true)
        {
            try
            {
                return new ConvexHull(vertices);
            }
            catch (Exception e)
            {
                if (showError)
                {
                    CodeModel.Blockly.BProject.Instance.DispatchError(new BlockErrorItem(instance.PatternInstance.pattern.Block, BlockErrorType.Error, "Physics Error: " + e.Message));
                }
            }
            return null;
        }

        public override Entity CreateBEPURigidBody()
        {
            var buffer = GetBoneLocalBuffer(true);
            if(buffer == null)
            {
                return null;
            }

            // A convex hull is tried first. If it fails, a counter-clockwise solid mobile mesh is
            // built from the same vertices and indices, and null is returned if that fails too.
            Entity entity = GetConvexHull(buffer.Vertices);

            if (entity == null)
            {
                try
                {
                    entity = new MobileMesh(buffer.Vertices.ToArray(), buffer.Indicies.ToArray(), AffineTransform.Identity, BEPUphysics.CollisionShapes.MobileMeshSolidity.Counterclockwise);
                }
                catch 
                {
                    return null;
                }
            }

            // The bone's global rotation and translation, with scale dropped, are composed with
            // the entity's own offset so the shape's position is carried into world space.
            SRTMatrix matrixAtSourceBone = GetGlobalWorld();
            matrixAtSourceBone.scale = Vector3.One;

            SRTMatrix matrixAtSource = new SRTMatrix(Vector3.One, Quaternion.Identity, entity.Position);
            matrixAtSource.Addi(matrixAtSourceBone);
            entity.Orientation = matrixAtSource.FinalRotation;
            entity.Position = matrixAtSource.FinalTranslation;

            return entity;
        }

        public override RagdollBone ToUnityClass()
        {
            if (Bone == null)
            {
                return null;
            }

            // Uses the bone-origin buffer, unlike the rigid body, which uses the bone centre.
            var buffer = GetBoneLocalBuffer(false);
            if(buffer == null)
            {
                return null;
            }

            var prb = new MeshRagdollBone();
            prb.BoneName = Bone.OdeBone.Name;
            prb.ParentBoneName = Bone.OdeBone.ParentBone?.Name;

            ODEModelInstance model = null;
            // A failed hull falls back to the raw buffer marked as non-convex; a successful one
            // supplies its own triangulation, whose vertices carry only positions.
            var convexHull = GetConvexHull(buffer.Vertices);
            if (convexHull == null)
            {
                model = buffer.ToModel(instance);
                prb.IsConvex = false;
            }
            else
            {
                List<VertexPositionNormalTexture> verts_ = new List<VertexPositionNormalTexture>();
                List<ushort> indicies_ = new List<ushort>();

                DisplayConvexHull.GetShapeMeshData(convexHull.CollisionInformation, verts_, indicies_);

                var tempModel = new ODEMesh(instance, verts_.Count, indicies_.Count);

                for (int i = 0; i < verts_.Count; i++)
                {
                    tempModel.vertices.Add(VertexPositionNormalTexColourAnim.Create(verts_[i].Position, Vector3.Zero, Vector2.Zero, IntVector4.Zero, Vector4.Zero));
                }
                for (int i = 0; i < indicies_.Count; i++)
                {
                    tempModel.indicies.Add(indicies_[i]);
                }

                model = tempModel.ToModel();
                prb.IsConvex = true;

                var t = new SRTMatrix(Vector3.One, Quaternion.Identity, convexHull.Position).Transform;
                tempModel.TransformAllPoints(t, false);
            }

            prb.Model = model;

            // An explicit isConvexOverride in the layer options wins over the detected convexity.
            if (instance.Layer_Options?.isConvexOverride.HasValue == true)
            {
                prb.IsConvex = instance.Layer_Options.isConvexOverride.Value;
            }

            return prb;
        }

        public override void UpdateSize(Entity entity)
        {
            var size = GetGlobalWorld();

            if (entity is ConvexHull ch)
            {
            }
        }
    }
}
