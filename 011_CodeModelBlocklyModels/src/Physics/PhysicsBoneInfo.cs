/*
 * Describes one rig bone's collision shape (sphere, capsule or box) and turns it into either a
 * BEPUphysics entity for simulation or a RagdollBone record for export. Each shape class supplies
 * Size. The shared GetGlobalWorld seeds an SRTMatrix with that size as its scale, then folds in
 * the user transform and the bone's physics world transform, so every shape reads its dimensions
 * back out of the scale components. GetUnityGlobalWorld reuses that result, takes it against the
 * bone's GlobalWorld and applies FBX_SCALE for the export path. UpdateSize resizes an existing
 * entity from the same matrix without touching its position.
 */
using BEPUphysics.Entities;
using BEPUphysics.Entities.Prefabs;
using CodeModel.Blockly.Models.Compose;
using CodeModel.RagdollUnityClasses;
using Microsoft.Xna.Framework;
using SandboxLib.MathSpace;

namespace CodeModel.Blockly.Models.Physics {
    public abstract class PhysicsBodyInfo {
        public const float FBX_SCALE = 0.01f;
        public readonly ModelRigBone Bone;
        public readonly PatternLayer instance;
        public readonly SRTContainer userTransformContainer;

        /// <summary>
        /// Base extents before any transform; they become the starting scale in GetGlobalWorld, so
        /// each shape decides here which axes carry radius and length.
        /// </summary>
        public abstract Vector3 Size { get; }

        public abstract Entity CreateBEPURigidBody();
        public abstract RagdollBone ToUnityClass();
        /// <summary>
        /// Expects the entity previously returned by this object's CreateBEPURigidBody; the
        /// overrides cast with as, so an entity of another shape type leaves the cast null.
        /// </summary>
        public abstract void UpdateSize(Entity entity);

        public PhysicsBodyInfo(ModelRigBone bone, PatternLayer instance, SRTContainer transformContainer) {
            this.Bone = bone;
            this.instance = instance;
            this.userTransformContainer = transformContainer;
        }

        /// <summary>
        /// Return an SRTMatrix containing the Parameter's userTransform, the Bone's proper scale/location, but not the instance's transform.
        /// </summary>
        /// <returns></returns>
        public SRTMatrix GetGlobalWorld() {
            // Start from a pure scale equal to Size, e.g. a sphere of lateral radius 5 gives scale
            // (5,5,5) with no rotation or offset.
            var temp = new SRTMatrix(Size, Quaternion.Identity, Vector3.Zero);
            // The user transform is folded in before the bone's PhysicsGlobalWorld; all shape
            // overrides read their dimensions and placement from this combined matrix.
            temp = temp.Add(userTransformContainer.Transform);
            temp = temp.Add(Bone.OdeBone.PhysicsGlobalWorld);
            return temp;
        }

        protected SRTMatrix GetUnityGlobalWorld() {
            SRTMatrix temp = GetGlobalWorld();

            // The reference passed to SubNoScale is Bone.OdeBone.GlobalWorld, not the
            // PhysicsGlobalWorld used in GetGlobalWorld.
            SRTMatrix fromRootBone = temp.SubNoScale(Bone.OdeBone.GlobalWorld);
            // ScaleBy is called for its effect on fromRootBone; no return value is taken, and
            // FBX_SCALE is 0.01.
            fromRootBone.ScaleBy(FBX_SCALE);

            return fromRootBone;
        }
    }

    public class PhysicsSphereInfo : PhysicsBodyInfo {

        public float Radius {
            // The radius comes from the pattern instance, not from the bone, so it changes with
            // the pattern layer.
            get => instance.PatternInstance.GetPhysicsLateralRadius();
        }

        public override Vector3 Size {
            // Uniform size, so scale.X, which the overrides read as the radius, starts out equal
            // to Radius.
            get => new Vector3(Radius);
        }

        public PhysicsSphereInfo(ModelRigBone bone, PatternLayer instance, SRTContainer transformContainer) : base(bone, instance, transformContainer) {
        }

        /// <summary>
        /// Create a BEPUPhysics sphere with the given compose layer's properties.
        /// </summary>
        public override Entity CreateBEPURigidBody() {
            var temp = GetGlobalWorld();
            // Only scale.X becomes the radius; the Y and Z components are ignored even if the user
            // transform stretched them unevenly.
            var newObj = new Sphere(temp.FinalTranslation, temp.scale.X) { OrientationMatrix = BEPUutilities.Matrix3x3.CreateFromQuaternion(temp.FinalRotation) };
            return newObj;
        }

        /// <summary>
        /// Create a Unity information sphere with the given compose layer's properties.
        /// </summary>
        public override RagdollBone ToUnityClass() {
            SRTMatrix temp = GetUnityGlobalWorld();

            SphereRagdollBone newSphere = new SphereRagdollBone();
            newSphere.BoneName = Bone.OdeBone.Name;
            // The ?. operator yields null when the bone has no ParentBone.
            newSphere.ParentBoneName = Bone.OdeBone.ParentBone?.Name;
            newSphere.Center = new Vec3(temp.translation);
            newSphere.Radius = temp.scale.X;
            newSphere.Orientation = new Quat(temp.rotation);
            return newSphere;
        }

        public override void UpdateSize(Entity entity) {
            // Only the radius is refreshed; the entity's position and orientation are left as they
            // are.
            var temp = GetGlobalWorld();
            (entity as Sphere).Radius = temp.scale.X;
        }

    }

    public class PhysicsCapsuleInfo : PhysicsBodyInfo {

        public float Length {
            // The bone's OriginalLength ends up in the Y component of Size.
            get => Bone.OdeBone.OriginalLength;
        }

        public float Radius {
            get => instance.PatternInstance.GetPhysicsLateralRadius();
        }

        public override Vector3 Size {
            get {
                // Lateral radius on X and Z, bone length on Y; e.g. a radius of 3 and a bone
                // length of 20 give Size (3,20,3), which the overrides read back as scale.X =
                // radius and scale.Y = length.
                var lateral = instance.PatternInstance.GetPhysicsLateralRadius();
                return new Vector3(lateral, Length, lateral);
            }
        }

        public PhysicsCapsuleInfo(ModelRigBone bone, PatternLayer instance, SRTContainer transformContainer) : base(bone, instance, transformContainer) {
        }

        /// <summary>
        /// Create a BEPUPhysics capsule with the given compose layer's properties.
        /// </summary>
        public override Entity CreateBEPURigidBody() {
            var temp = GetGlobalWorld();
            // BEPU's Capsule constructor takes length before radius, hence scale.Y then scale.X.
            var newObj = new Capsule(temp.FinalTranslation, temp.scale.Y, temp.scale.X) { OrientationMatrix = BEPUutilities.Matrix3x3.CreateFromQuaternion(temp.FinalRotation) };
            return newObj;
        }

        /// <summary>
        /// Create a Unity information capsule with the given compose layer's properties.
        /// </summary>
        public override RagdollBone ToUnityClass() {
            SRTMatrix temp = GetUnityGlobalWorld();
            CapsuleRagdollBone newCapsule = new CapsuleRagdollBone();
            newCapsule.BoneName = Bone.OdeBone.Name;
            newCapsule.ParentBoneName = Bone.OdeBone.ParentBone?.Name;
            newCapsule.Center = new Vec3(temp.translation);
            newCapsule.Radius = temp.scale.X;
            newCapsule.Height = temp.scale.Y;
            newCapsule.Orientation = new Quat(temp.rotation);
            return newCapsule;
        }

        public override void UpdateSize(Entity entity) {
            // Both dimensions are refreshed from the same matrix; position and orientation stay as
            // they are.
            var temp = GetGlobalWorld();
            (entity as Capsule).Radius = temp.scale.X;
            (entity as Capsule).Length = temp.scale.Y;
        }

    }

    public class PhysicsBoxInfo : PhysicsBodyInfo {

        public float Length {
            get => Bone.OdeBone.OriginalLength;
        }

        public override Vector3 Size {
            get {
                // Same layout as the capsule: lateral radius on X and Z, bone length on Y, so the
                // box's X and Z extents equal the lateral radius value itself.
                var lateral = instance.PatternInstance.GetPhysicsLateralRadius();
                return new Vector3(lateral, Length, lateral);
            }
        }

        public PhysicsBoxInfo(ModelRigBone bone, PatternLayer instance, SRTContainer transformContainer) : base(bone, instance, transformContainer) {
        }

        /// <summary>
        /// Create a BEPUPhysics box with the given compose layer's properties.
        /// </summary>
        public override Entity CreateBEPURigidBody() {
            var temp = GetGlobalWorld();
            // Box(position, width, height, length) maps scale X, Y and Z to width, height and
            // length.
            var newObj = new Box(temp.FinalTranslation, temp.scale.X, temp.scale.Y, temp.scale.Z) { OrientationMatrix = BEPUutilities.Matrix3x3.CreateFromQuaternion(temp.FinalRotation) };
            return newObj;
        }

        /// <summary>
        /// Create a Unity information box with the given compose layer's properties.
        /// </summary>
        public override RagdollBone ToUnityClass() {
            SRTMatrix temp = GetUnityGlobalWorld();
            var newBox = new BoxRagdollBone();
            newBox.BoneName = Bone.OdeBone.Name;
            newBox.ParentBoneName = Bone.OdeBone.ParentBone?.Name;
            newBox.Center = new Vec3(temp.translation);
            // Exports the full scale vector, whereas the sphere and capsule read single
            // components.
            newBox.Size = new Vec3(temp.scale);
            newBox.Orientation = new Quat(temp.rotation);
            return newBox;
        }

        public override void UpdateSize(Entity entity) {
            // Width, height and length follow the same X, Y, Z mapping used when the box was
            // created.
            var temp = GetGlobalWorld();
            (entity as Box).Width = temp.scale.X;
            (entity as Box).Height = temp.scale.Y;
            (entity as Box).Length = temp.scale.Z;
        }

    }
}
