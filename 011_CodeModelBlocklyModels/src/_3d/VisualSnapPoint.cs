/*
 * Pooled 3D snap point on a pattern layer, holding a model-local position and normal. LineIndex
 * and SurfacePointIndex, with -1 meaning unset, decide whether it is a center point, a line marker
 * or a surface marker. Instances come from Create, which reuses pooled objects for an owner. Clear
 * resets them to the center-point state, and Free returns them to the pool.
 */
using Microsoft.Xna.Framework;
using CodeModel._2_0;
using CodeModel.Blockly.Models.Compose;
using SandboxLib;
using SandboxLib.MathSpace;
using SandboxLib.Cache;

namespace CodeModel.Blockly.Models._3d {
    public class VisualSnapPoint : IGCFreeMember {
        public ModelLocalVec3 Position;
        public Vector3 Normal;
        public VertexPoint PointRef; // reference to the actual Point class object from the 3d model
        public int LineIndex;
        public int SurfacePointIndex;
        public PatternLayer Layer;

        /// <summary>
        /// Converts the local position using the layer's combined world transform, so Layer must be
        /// set.
        /// </summary>
        public WorldVec3 WorldPosition {
            get {
                WorldMatrix transform = Layer.CombinedWorld.Transform;
                return Position.ToWorld(ref transform);
            }
        }
        /// <summary>
        /// Prefers the referenced vertex's normal over the stored one.
        /// </summary>
        public Vector3 WorldNormal => (PointRef?.Normal ?? Normal).TransformNormalise(Layer.CombinedWorld.TransformMat);
        public bool ComposeLayerIsOnCurrentWorkspace => Layer.Block.Tree == BProject.Instance.Master.SelectedTree;
        public bool IsBaseLayer => Layer.Parent is CompositionLayer && (Layer.Parent as CompositionLayer).BasePatternLayer == Layer;
        /// <summary>
        /// Line index set, surface index unset. Both unset means a center point, and a surface
        /// index with no line index matches none of the three kinds.
        /// </summary>
        public bool IsLineMarker => LineIndex >= 0 && SurfacePointIndex < 0;
        public bool IsSurfaceMarker => LineIndex >= 0 && SurfacePointIndex >= 0;
        public bool IsCenterPoint => LineIndex < 0 && SurfacePointIndex < 0;

        private static GCFreeMemberPool<VisualSnapPoint> Pool = new GCFreeMemberPool<VisualSnapPoint>(100000);

        protected VisualSnapPoint() { }

        public override string ToString() {
            return string.Format("VisualSnapPoint Position {0}", Position);
        }

        public IGCFreeOwner Owner { get; set; }
        /// <summary>
        /// A fresh instance is registered with the owner only when the pool returns none. Every
        /// field is overwritten, so reused objects carry nothing from earlier use.
        /// </summary>
        public static VisualSnapPoint Create(IGCFreeOwner owner, ModelLocalVec3 Position, Vector3 Normal, int LineIndex, int SurfacePointIndex,
            PatternLayer layer, VertexPoint pointRef = null) {
            var ret = Pool.Get(owner);
            if (ret == null) {
                ret = new VisualSnapPoint();
                owner.AddMember(ret);
            }
            ret.Position = Position;
            ret.Normal = Normal;
            ret.LineIndex = LineIndex;
            ret.SurfacePointIndex = SurfacePointIndex;
            ret.Layer = layer;
            ret.PointRef = pointRef;
            return ret;
        }

        public virtual void Clear() {
            Position = new ModelLocalVec3();
            Normal = Vector3.Zero;
            LineIndex = -1;
            SurfacePointIndex = -1;
            Layer = null;
            PointRef = null;
        }
        public virtual void Free() {
            Pool.Free(this);
        }
    }
}
