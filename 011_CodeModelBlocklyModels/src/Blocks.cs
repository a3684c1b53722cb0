/*
 * Defines four statement blocks that build up a pose. When an AnimPoseBlock evaluates its chain,
 * each block reads its fields, appends itself to that pose's PoseTransforms and hands the same
 * pose on to its next sibling, so one pose collects every block below it. When the pose later runs
 * CreatePose, each block's AddPoseTransform finds its target bone by name and applies a rotation,
 * translation or scale to the PoseBuilder. CombinePosesBlock instead builds another named pose and
 * merges it in. A block not placed under a pose returns a silent warning and adds nothing.
 */
using CodeModel.Blockly.Models.Blocks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ode.Animation;
using SandboxLib;
using SandboxLib.Foundations;
using SandboxLib.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace CodeModel.Blockly.Models
{
    //
    //
    //
    //
    //     POSE ROTATE AXIS
    //
    //
    //
    //

    public class PoseRotateAxis : BlocklyBlock, IPoseComponent
    {
        /// <summary>
        /// Matched against ODEBone.Name when the pose is built.
        /// </summary>
        public string boneVarName;
        /// <summary>
        /// Angles in degrees for each axis, converted to radians only inside GetRotationQuat.
        /// </summary>
        public Vector3 eulerRot;

        public PoseRotateAxis(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node)
            : base(tree, parent, prevSibling, node, 0)
        {

        }

        public override bool TryCalculateValues(object prevData)
        {
            boneVarName = null;
            eulerRot = Vector3.Zero;

            var pose = prevData as AnimPoseBlock;
            // Only a pose given as prevData is accepted; anywhere else this block and the chain
            // below it are not evaluated.
            if (pose == null)
                return WarningPoint_NoMsg();

            foreach (var field in Fields)
            {
                var v_ = field.GetValue();
                if (v_.Success == false)
                    return FailurePoint_NoMsg();

                // Field names other than these four are ignored rather than rejected.
                switch (field.Name)
                {
                    case "boneVar":
                        boneVarName = (string)v_.Result;
                        break;
                    case "xdegrees":
                        float x;
                        if (ParseFloat(v_.Result, out x) == false)
                            return FailurePoint(ErrorType.NaN);
                        eulerRot.X = x;
                        break;
                    case "ydegrees":
                        float y;
                        if (ParseFloat(v_.Result, out y) == false)
                            return FailurePoint(ErrorType.NaN);
                        eulerRot.Y = y;
                        break;
                    case "zdegrees":
                        float z;
                        if (ParseFloat(v_.Result, out z) == false)
                            return FailurePoint(ErrorType.NaN);
                        eulerRot.Z = z;
                        break;
                }
            }

            // This block is added only after every field has parsed, so a bad number leaves it out
            // of the pose and also stops the blocks below it.
            pose.PoseTransforms.Add(this);

            if (NextSibling != null)
                NextSibling.TryCalculateValues(prevData);
            
            return true;
        }

        public override Err<object> GetValue()
        {
            return new Err<object>(null);
        }

        public void AddPoseTransform(PoseBuilder mut_pose, List<Ode.Model.ODEBone> bones)
        {
            // The first bone in the list is skipped, so a name that matches only bones[0], an
            // unknown name or a null name applies nothing.
            var bone = bones.Skip(1).FirstOrDefault(b => b.Name == boneVarName);

            if (bone != null)
            {
                mut_pose.RotateAxisEuler(bone.FlattenIndex, GetRotationQuat(this.eulerRot));
            }
        }

        private Quaternion GetRotationQuat(Vector3 eulerRot)
        {
            // Non-zero axes are multiplied in X, Y, Z order and zero axes are skipped. For
            // example, (90,0,0) gives a quarter turn (pi/2 radians) about X, and (0,0,0) gives
            // Identity.
            var axis = Quaternion.Identity;
            if (eulerRot.X != 0f)
                axis *= Quaternion.CreateFromAxisAngle(Vector3.UnitX, MathHelper.ToRadians(eulerRot.X));
            if (eulerRot.Y != 0f)
                axis *= Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathHelper.ToRadians(eulerRot.Y));
            if (eulerRot.Z != 0f)
                axis *= Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathHelper.ToRadians(eulerRot.Z));

            return axis;
        }
    }

    //
    //
    //
    //
    //     POSE TRANSLATE
    //
    //
    //
    //

    public class PoseTranslate : BlocklyBlock, IPoseComponent
    {
        public string boneVarName;
        public Vector3 moveDelta;

        public PoseTranslate(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node)
            : base(tree, parent, prevSibling, node, 0)
        {

        }

        public override bool TryCalculateValues(object prevData)
        {
            moveDelta = Vector3.Zero;

            var pose = prevData as AnimPoseBlock;
            if (pose == null)
                return WarningPoint_NoMsg();

            foreach (var field in Fields)
            {
                var v_ = field.GetValue();
                if (v_.Success == false)
                    return FailurePoint_NoMsg();

                switch (field.Name)
                {
                    case "boneVar":
                        boneVarName = (string)v_.Result;
                        break;
                    case "xNum":
                        float x;
                        if (ParseFloat(v_.Result, out x) == false)
                            return FailurePoint(ErrorType.NaN);
                        moveDelta.X = x;
                        break;
                    case "yNum":
                        float y;
                        if (ParseFloat(v_.Result, out y) == false)
                            return FailurePoint(ErrorType.NaN);
                        moveDelta.Y = y;
                        break;
                    case "zNum":
                        float z;
                        if (ParseFloat(v_.Result, out z) == false)
                            return FailurePoint(ErrorType.NaN);
                        moveDelta.Z = z;
                        break;
                    // Unlike PoseRotateAxis, this block throws on an unknown field name.
                    default:
                        throw new NotSupportedException();
                }
            }

            pose.PoseTransforms.Add(this);

            if (NextSibling != null)
                NextSibling.TryCalculateValues(prevData);
            
            return true;
        }

        public override Err<object> GetValue()
        {
            return new Err<object>(null);
        }

        public void AddPoseTransform(PoseBuilder mut_pose, List<Ode.Model.ODEBone> bones)
        {
            // Bone lookup follows the same rule as in PoseRotateAxis: bones[0] is skipped and an
            // unmatched name applies nothing.
            var bone = bones.Skip(1).FirstOrDefault(b => b.Name == boneVarName);

            if (bone != null)
            {
                mut_pose.Translate(bone.FlattenIndex, this.moveDelta);
            }
        }
    }

    //
    //
    //
    //
    //     POSE SCALE
    //
    //
    //
    //

    public class PoseScale : BlocklyBlock, IPoseComponent
    {
        public string boneVarName;
        public Vector3 scale;

        public PoseScale(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node)
            : base(tree, parent, prevSibling, node, 0)
        {

        }

        public override bool TryCalculateValues(object prevData)
        {
            // Axes without a field stay at 0, because the vector starts at zero before the fields
            // are read.
            scale = Vector3.Zero;

            var pose = prevData as AnimPoseBlock;
            if (pose == null)
                return WarningPoint_NoMsg();

            foreach (var field in Fields)
            {
                var v_ = field.GetValue();
                if (v_.Success == false)
                    return FailurePoint_NoMsg();

                switch (field.Name)
                {
                    case "boneVar":
                        boneVarName = (string)v_.Result;
                        break;
                    case "xNum":
                        float x;
                        if (ParseFloat(v_.Result, out x) == false)
                            return FailurePoint(ErrorType.NaN);
                        scale.X = x;
                        break;
                    case "yNum":
                        float y;
                        if (ParseFloat(v_.Result, out y) == false)
                            return FailurePoint(ErrorType.NaN);
                        scale.Y = y;
                        break;
                    case "zNum":
                        float z;
                        if (ParseFloat(v_.Result, out z) == false)
                            return FailurePoint(ErrorType.NaN);
                        scale.Z = z;
                        break;
                    default:
                        // Unknown field names throw, as in PoseTranslate.
                        throw new NotSupportedException();
                }
            }

            pose.PoseTransforms.Add(this);

            if (NextSibling != null)
                NextSibling.TryCalculateValues(prevData);

            return true;
        }

        public override Err<object> GetValue()
        {
            return new Err<object>(null);
        }

        public void AddPoseTransform(PoseBuilder mut_pose, List<Ode.Model.ODEBone> bones)
        {
            var bone = bones.Skip(1).FirstOrDefault(b => b.Name == boneVarName);

            if (bone != null)
            {
                // The vector is handed to PoseBuilder.Scale unchanged, with the bone's
                // FlattenIndex selecting the bone.
                mut_pose.Scale(bone.FlattenIndex, this.scale);
            }
        }
    }

    //
    //
    //
    //
    //     COMBINE POSE BLOCKS
    //
    //
    //
    //

    public class CombinePosesBlock : BlocklyBlock, IPoseComponent
    {
        /// <summary>
        /// The pose named by the poseName field, also held in variable slot 0 so that pose's
        /// References list this block.
        /// </summary>
        AnimPoseBlock PoseBlock;
        /// <summary>
        /// Set only while AddPoseTransform is building the referenced pose; it guards against
        /// re-entry.
        /// </summary>
        private bool isBuilding;

        public CombinePosesBlock(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node)
            : base(tree, parent, prevSibling, node, 1)
        {

        }

        public override bool TryCalculateValues(object prevData)
        {
            var pose = prevData as AnimPoseBlock;
            if (pose == null)
                return WarningPoint_NoMsg();

            string poseName = null;
            foreach (var field in Fields)
            {
                var v_ = field.GetValue();
                if (v_.Success == false)
                    return FailurePoint_NoMsg();

                switch (field.Name)
                {
                    case "poseName":
                        poseName = (string)v_.Result;
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }

            // Slot 0 holds the referenced pose; a pose that names itself here is skipped while it
            // is already being built.
            this.PoseBlock = AddOrUpdateVariable<AnimPoseBlock>(0, poseName);
            if (this.PoseBlock == null)
                return WarningPoint("Pose not found", "Check pose block actually exists");

            pose.PoseTransforms.Add(this);

            // Unlike the other pose blocks, a failing next block also makes this block return
            // false.
            if (NextSibling != null && !NextSibling.TryCalculateValues(prevData))
                return false;
            return true;
        }

        public override Err<object> GetValue()
        {
            return new Err<object>(null);
        }

        public void AddPoseTransform(PoseBuilder mut_pose, List<Ode.Model.ODEBone> bones)
        {
            // The guard ends cycles: if the referenced pose leads back to this block, directly or
            // through other combine blocks, the inner call adds nothing instead of recursing
            // without end.
            if (PoseBlock == null || isBuilding)
                return;

            isBuilding = true;
            try
            {
                // The referenced pose's transforms are replayed on a fresh builder with the same
                // bone list, and the result is merged into the caller's builder.
                var pose = PoseBlock.CreatePose(bones);
                mut_pose.AddPose(pose);
            }
            finally
            {
                // Reset in finally, so an exception while building does not leave this block
                // skipping every later build.
                isBuilding = false;
            }
        }
    }
}
