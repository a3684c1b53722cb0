/*
 * Bundles a mesh, its bones, physics bodies, export clips and materials for the exporters. While
 * constructing, it rewrites each physics body's parent so that the parent names another physics
 * body, climbing past bones that have none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CodeModel.Blockly.Models;
using CodeModel.RagdollUnityClasses;
using Ode.Animation;

namespace Ode.Model.Native
{
    public class ExportModel
    {
        public BMesh Model;
        public List<ODEBone> Bones;
        public readonly List<RagdollBone> PhysicsBodies;

        public readonly List<AnimationExportClip> Animations;

        public List<BMaterial> Materials;
        /// <summary>
        /// Keyed by material Id. The FBX face conversion reads each face's material index from
        /// here, so a face whose material Id is absent makes that lookup throw.
        /// </summary>
        public Dictionary<object, int> IndexedMaterials;

        public ExportModel(BMesh model, List<ODEBone> bones, IEnumerable<RagdollBone> physicsBodies)
        {
            Model = model;
            Bones = bones;
            PhysicsBodies = CorrectPhysicsParents(bones, physicsBodies);
            Animations = new List<AnimationExportClip>();
        }

        /// <summary>
        /// For each non-null body, follows ParentBoneName up through the bones by name until it
        /// reaches a name that owns a physics body or runs out. For example, body B with parent
        /// bone Y, whose parent X owns a body, ends with X. An unknown bone name or a root gives
        /// null. Null input returns null, and the bodies are changed in place.
        /// </summary>
        List<RagdollBone> CorrectPhysicsParents(List<ODEBone> bones, IEnumerable<RagdollBone> physicsBodies)
        {
            if (physicsBodies == null)
                return null;
            var phys = physicsBodies.Where(b => b != null).ToList();
            var names = new HashSet<string>(phys.Select(b => b.BoneName));
            foreach (var physicsBody in phys)
            {
                var parentName = physicsBody.ParentBoneName;
                while (!String.IsNullOrEmpty(parentName) && !names.Contains(parentName))
                {
                    var bone = bones.FirstOrDefault(b => b.Name == parentName);
                    parentName = bone?.ParentBone?.Name;
                }

                physicsBody.ParentBoneName = parentName;
            }
            return phys;
        }
    }
}
