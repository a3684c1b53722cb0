/*
 * Builds a bone hierarchy for a block. SetBone starts a new bone at a position, ends the previous
 * bone there and makes it the parent, and SetEndPoint closes the last one. Child rigs are attached
 * with their bone names prefixed and made unique. EveryBone walks this rig's bones and then each
 * child's, depth first. That order drives CreateOdeBonesFlattenedList, which numbers bones after
 * the shared global root, and Render draws each non-virtual bone as an arrow.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;

using SandboxLib;
using SandboxLib.Foundations;
using SandboxLib.MathSpace;
using SandboxLib.Cache;
using SandboxLib.Shapes._3D;
using SandboxLib.Render;

using CodeModel.Blockly.Models.Splines;
using CodeModel.Blockly.Models.Blocks;

using Ode.Model;

namespace CodeModel.Blockly.Models {
    public class ModelRig {
        public static ModelRigBone GlobalRootBone;

        /// <summary>
        /// The root bone is one static instance shared by every rig and always comes first in a
        /// flattened list, so its flatten index is fixed at 0.
        /// </summary>
        static ModelRig() {
            GlobalRootBone=new ModelRigBone(Vector3.Zero, "ROOT", Vector3.Zero, false);
            GlobalRootBone.OdeBone.FlattenIndex = 0; //so this later must always be placed at the beginning
        }

        public readonly BlocklyBlock block;

        public readonly List<ModelRigBone> AllBones;
        public readonly List<ModelRigChild> Children;

        public SplinePoint CurrentPoint { get; private set; }
        /// <summary>
        /// CurrentBones always has four slots; every method here fills only slot 0 with the active
        /// bone and leaves the rest null.
        /// </summary>
        public ModelRigBone[] CurrentBones { get; private set; }
        public Vector4 CurrentBoneWeights { get; private set; }

        /// <summary>
        /// Yields this rig's own bones first, then each child rig's bones recursively, in the order
        /// the children were added.
        /// </summary>
        public IEnumerable<ModelRigBone> EveryBone {
            get {
                foreach (var b in AllBones) yield return b;
                foreach (var r in Children) {
                    foreach (var b in r.ChildRig.EveryBone)
                        yield return b;
                }
            }
        }

        public IEnumerable<ModelRig> SelfAndDescendants {
            get {
                return CacheExtensions.SelfAndDescendants(this, d => d.Children.Select(c => c.ChildRig));
            }
        }

        private ModelRigBone currentBone;
        private Color[] renderColours;

        public Vector3 boneMainAxis = Vector3.Zero;

        public ModelRig(BlocklyBlock block) {
            this.block = block;
            AllBones = new List<ModelRigBone>();
            CurrentBones = new ModelRigBone[4];
            CurrentBones[0] = GlobalRootBone;
            CurrentBoneWeights = new Vector4(1, 0, 0, 0);
            Children = new List<ModelRigChild>();
        }

        /// <summary>
        /// The name comes from the spline point and is made unique against the original names of
        /// every bone, child rigs included, ignoring case.
        /// </summary>
        public void SetBone(Vector3 pos, SplinePoint positionPoint, bool isVirtual = false) {
            CurrentPoint = positionPoint;
            var everybone = EveryBone.ToList();
            var freeName = positionPoint.BoneName.SelfOrFreeName((s) => !everybone.Any(b => b.originalBoneName.Equals(s, StringComparison.OrdinalIgnoreCase)));
            SetBone(pos, freeName, isVirtual);
        }

        /// <summary>
        /// The previous bone's tail moves to this position and it becomes the new bone's parent.
        /// CurrentBones is replaced so only the new bone is active; CurrentBoneWeights is left
        /// unchanged.
        /// </summary>
        public void SetBone(Vector3 pos, string boneName, bool isVirtual = false) {
            var newBone = new ModelRigBone(pos, boneName, boneMainAxis, isVirtual);
            if (currentBone != null) {
                currentBone.OdeBone.SetHeadTail(null, pos);
                newBone.Parent = currentBone;
            }
            currentBone = newBone;
            CurrentBones=new ModelRigBone[4];
            CurrentBones[0] = newBone;

            AllBones.Add(newBone);
        }

        /// <summary>
        /// After this, the next SetBone sets the shared root's tail to the new bone's head and
        /// parents that bone to the root.
        /// </summary>
        public void SetRootBoneAsActive() {
            CurrentPoint = null;
            currentBone = GlobalRootBone;
            CurrentBones = new ModelRigBone[4];
            CurrentBones[0] = GlobalRootBone;
        }

        /// <summary>
        /// An end equal to the head would give a zero-length bone, so the tail is placed at head
        /// plus fallbackDir instead.
        /// </summary>
        public void SetEndPoint(Vector3 pos, Vector3 fallbackDir) {
            if (currentBone != null) {
                if (currentBone.OdeBone.OriginalHead == pos) {
                    currentBone.OdeBone.SetHeadTail(null, currentBone.OdeBone.OriginalHead + fallbackDir);
                }
                else {
                    currentBone.OdeBone.SetHeadTail(null, pos);
                }
            }

        }

        public ModelRigBone GetBone(string boneName) {
            return EveryBone.FirstOrDefault(b => b.OdeBone.Name == boneName);
        }

        /// <summary>
        /// Names are checked against this rig's bones and the children already attached. The child
        /// is added only after renaming, so its own bones are not in that set. With prefix "arm", a
        /// child bone "hand" becomes "arm.hand" when that name is free.
        /// </summary>
        public void AddRig(ModelRig childRig, string prefix) {
            if (childRig == null) return;

            if (string.IsNullOrWhiteSpace(prefix)) {
                prefix = "";
            } else {
                prefix += ".";
            }

            foreach (var b in childRig.EveryBone) {
                var newName = GetFreePrefixedName(prefix, b);
                b.OdeBone.Name = newName;
            }

            Children.Add(new ModelRigChild(childRig));
        }

        /// <summary>
        /// Only this rig's own bones are moved; child rigs are not visited.
        /// </summary>
        public void SetWorld(SRTMatrix newWorld) {
            foreach (var b in AllBones) {
                b.SetWorld(ref newWorld);
            }
        }

        public void SetBonePrefix(string prefix) {
            if (string.IsNullOrWhiteSpace(prefix))
                return;
            prefix += ".";

            foreach (var b in EveryBone) {
                var newName = GetFreePrefixedName(prefix, b);
                b.OdeBone.Name = newName;
            }
        }

        public string GetFreePrefixedName(string prefix, ModelRigBone bone) {
            return GetFreePrefixedName(prefix + bone.OdeBone.Name);
        }

        /// <summary>
        /// Returns the name unchanged when no bone here or in any child has it, compared without
        /// case; otherwise SelfOrFreeName picks another.
        /// </summary>
        public string GetFreePrefixedName(string name) {
            var everybone = EveryBone.ToList();
            return name.SelfOrFreeName((s) => !everybone.Any(b => b.OdeBone.Name.Equals(s, StringComparison.OrdinalIgnoreCase)));
        }

        public List<ODEBone> CreateOdeBonesFlattenedList() {
            var res = new List<ODEBone>(AllBones.Count+1);
            //add the global root bone at index 0
            res.Add(GlobalRootBone.OdeBone);

            // Numbering starts at 1 because slot 0 is the root. A parent index is copied from the
            // parent's current flatten index: 0 for the root, or the number just given to a bone
            // that comes earlier in EveryBone order.
            int count = 0;

            foreach (var rigBone in EveryBone) {
                var bone = rigBone.OdeBone;
                bone.FlattenIndex = count + 1;
                if (bone.ParentBone != null) {
                    bone.ParentFlattenIndex = bone.ParentBone.FlattenIndex;
                }
                res.Add(bone);
                count++;
            }

            // The limit of 72 counts the root too. Going over it only reports an error on the
            // block, and the full list is still returned.
            if (res.Count > 72) {
                CodeModel.Blockly.BProject.Instance.DispatchError(new BlockErrorItem(block, BlockErrorType.Error, $"Unsupported number of bones in model. Found {res.Count} bones, which exceeds maximum of {72}.", $"Remove {res.Count - 72} unnecessary or unused bones from the process.", null));
            }

            return res;
        }
        
        public List<String> GetNonVirtualBoneNames() {
            var res = new List<string>();
            foreach (var bone in EveryBone) {
                if (!bone.IsVirtual && !string.IsNullOrWhiteSpace(bone.OdeBone.Name))
                    res.Add(bone.OdeBone.Name);
            } 
            return res;
        }

        public void Render(IMessageRenderer r) {
            // New random colours are drawn only when the bone count changes, so colours stay the
            // same between frames.
            if (renderColours == null || renderColours.Length != AllBones.Count) {
                renderColours = RandomExt.NextColours(Atom.RNG, AllBones.Count);
            }

            // Depth testing is off so bones draw on top of the model; virtual bones are skipped.
            r.WithStates(null, Microsoft.Xna.Framework.Graphics.DepthStencilState.None, null, () => {
                for (int i = 0; i < AllBones.Count; i++) {
                    if (!AllBones[i].IsVirtual) {
                        r.ShaderGlobal_World = Matrix.Identity;
                        LineArrowVis.RenderWithArrowHead(r, AllBones[i].OdeBone.GlobalHead, AllBones[i].OdeBone.GlobalTail, renderColours[i]);
                    }
                }
            });

            foreach (var child in Children) {
                child.ChildRig.Render(r);
            }
        }
    }

    public class ModelRigChild {
        public readonly ModelRig ChildRig;

        public ModelRigChild(ModelRig rig) {
            ChildRig = rig;
        }
    }
}
