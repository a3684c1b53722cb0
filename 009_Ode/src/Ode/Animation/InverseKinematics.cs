/*
 * Bends a bone chain of a model so its last bone reaches a target point, using cyclic coordinate
 * descent. The constructor starts from identity animation transforms, builds world and local
 * matrices from the bind pose with UpdateTransforms, then runs ten MoveToGoal passes. Each pass
 * rotates every chain bone except the end effector, from the one nearest the end back to the
 * first, by at most 10 degrees toward the target. All transforms are recomputed after each bone so
 * the next one sees the moved end effector. The result is left in animationTransforms.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Ode.Model;
using Sandbox.Visualisation;
using Sandbox.Visualisation.Global;
using SandboxLib;
using SandboxLib.MathSpace;

namespace Ode.Animation
{
    public class InverseKinematics
    {
        /// <summary>
        /// Ordered from chain root to end effector; the last element is the effector and is never
        /// rotated itself.
        /// </summary>
        private ODEBone[] avatarBoneChain;
        public List<Matrix> animationTransforms,
            avatarWorldTransforms,
            avatarLocalTransforms;

        private ODEModel model;
        private Vector3 target;

        public InverseKinematics(ODEModel model, ODEBone[] boneChain, Vector3 target)
        {
            this.model = model;
            avatarBoneChain = boneChain;
            this.target = target;

            // One entry per flattened bone, indexed by FlattenIndex; the three lists are separate
            // because ToList copies the Matrix values.
            animationTransforms = Enumerable.Repeat(Matrix.Identity, model.FlattenedBoneList.Count).ToList();
            avatarWorldTransforms = animationTransforms.ToList();
            avatarLocalTransforms = animationTransforms.ToList();

            UpdateTransforms(model.FlattenedBoneList, avatarWorldTransforms, avatarLocalTransforms, Matrix.Identity, model.FlattenedBindPose, animationTransforms);

            // Ten passes of at most 10 degrees each bound every bone's total change to 100
            // degrees.
            for (int i = 0; i < 10; i++)
            {
                MoveToGoal();
            }

        }

        [AlgorithmVisualisation]
        public void MoveToGoal()
        {
            var vis = H.Info("invKin", Color.Red);

            for (int i = avatarBoneChain.Length - 2; i >= 0; i--)
            {
                var oldEE = avatarWorldTransforms[avatarBoneChain[i].FlattenIndex];
                UpdateBone(animationTransforms, avatarBoneChain[i].FlattenIndex,
                    avatarBoneChain[avatarBoneChain.Length - 1].FlattenIndex, target, avatarWorldTransforms, avatarLocalTransforms);
                UpdateTransforms(model.FlattenedBoneList, avatarWorldTransforms, avatarLocalTransforms, Matrix.Identity, model.FlattenedBindPose, animationTransforms);
                var newEE = avatarWorldTransforms[avatarBoneChain[i].FlattenIndex];
                VisArrowLine(vis, oldEE.Translation, newEE.Translation, Color.Yellow);
            }
        }

        [AlgorithmVisualisation]
        private static void UpdateBone(IList<Matrix> transforms, int curBone, int endEffector, Vector3 goal, IList<Matrix> worldTransforms, IList<Matrix> localTransforms)
        {
            var vis = H.Info("InvKinUpdateBone", Color.Red, false, true);

            var curMat = worldTransforms[curBone];
            // Goal point expressed in the current bone's frame.
            Vector3 curToGoal = Vector3.Transform(goal, Matrix.Invert(curMat));
            VisArrowLine(vis, curMat.Translation, curMat.Translation + curToGoal, Color.Red);

            // Its translation is the end effector's position in the current bone's frame, so both
            // direction vectors share the bone as origin.
            Matrix curToEndEffector = worldTransforms[endEffector] * Matrix.Invert(curMat);
            Vector3 endEffectorVect = curToEndEffector.Translation;
            VisArrowLine(vis, curMat.Translation, curMat.Translation + endEffectorVect, Color.Blue);

            var v1 = Vector3.Normalize(endEffectorVect);
            var v2 = Vector3.Normalize(curToGoal);
            var axis = Vector3.Cross(v1, v2);
            // Aligned (or undefined) directions give no rotation axis, so the bone is left as it is.
            if (!(axis.LengthSquared() > 0f))
                return;
            axis = axis.TransformNormalise(localTransforms[curBone]);
            VisArrowLine(vis, curMat.Translation + axis * 100, curMat.Translation + axis * -100, Color.Green);
            var normAxis = Vector3.Normalize(axis);

            // The dot product is clamped because rounding just past ±1 would make Acos return NaN;
            // the angle then lies in 0 to pi.
            float angleToRotate = (float)(System.Math.Acos((double)(MathHelper.Clamp(Vector3.Dot(v2, v1), -1.0f, 1.0f))));
            angleToRotate = MathHelper.WrapAngle(angleToRotate);

            float maxAngle = MathHelper.ToRadians(10);
            // The angle is never negative, so only the upper bound bites; perpendicular vectors
            // give 90 degrees, cut to 10.
            angleToRotate = MathHelper.Clamp(angleToRotate, -maxAngle, maxAngle);

            var incRotMatrix = Matrix.CreateFromAxisAngle(normAxis, angleToRotate);

            // Applied onto the animation transform, which UpdateTransforms then combines with the
            // bind pose.
            transforms[curBone] *= incRotMatrix;
        }

        private static void VisArrowLine(MethodVisualisationPoint vis, Vector3 origin, Vector3 arrow, Color brush)
        {
        }


        /// <summary>
        /// Forward kinematics: local = animation × bind pose, world = local × parent world, with
        /// bone 0 using rootWorldTransform. A parent must come earlier in the list than its
        /// children, since its world matrix is read while the child is processed, and every list
        /// needs at least flattenedBoneList.Count entries.
        /// </summary>
        public static void UpdateTransforms(List<ODEBone> flattenedBoneList,
            IList<Matrix> worldTransforms, IList<Matrix> localTransforms,
            Matrix rootWorldTransform,
            IList<BoneLocalMatrix> bindPose, IList<Matrix> animationTransforms)
        {
            // I need localTransforms, because my inverse kinematics algorithm must use it
            localTransforms[0] = Matrix.Multiply(animationTransforms[0], bindPose[0].value);

            worldTransforms[0] = Matrix.Multiply(localTransforms[0], rootWorldTransform);

            for (int i = 1; i < flattenedBoneList.Count; i++)
            {
                var bone = Matrix.Multiply(animationTransforms[i], bindPose[i].value);
                var parentBone = worldTransforms[flattenedBoneList[i].ParentFlattenIndex];

                localTransforms[i] = bone;
                worldTransforms[i] = Matrix.Multiply(bone, parentBone);
            }
        }
    }
}
