/*
 * Base for spline pieces with fixed start and end points and a lazily computed, cached length;
 * subclasses supply the geometry through GetLength, sampling, point distribution and rendering.
 */
using SandboxLib;
using SandboxLib.Cache;
using SandboxLib.Render;
using SandboxLib.Shapes._3D;
using System.Collections.Generic;

namespace CodeModel.Blockly.Models.Splines {
    public abstract class SplineSegment {
        public readonly SplinePoint StartPoint;
        public readonly SplinePoint EndPoint;

        /// <summary>
        /// Only the constructor sets this to true; once Length has computed a value nothing marks
        /// it dirty again, matching the readonly endpoints.
        /// </summary>
        private bool lengthIsDirty;
        private float length;

        protected abstract float GetLength();
        public float Length {
            get {
                if (lengthIsDirty) {
                    length = GetLength();
                    lengthIsDirty = false;
                }
                return length;
            }
        }


        public SplineSegment(SplinePoint StartPoint, SplinePoint EndPoint, float? Length = null) {
            this.StartPoint = StartPoint;
            this.EndPoint = EndPoint;
            // A lifted comparison: a null Length compares false, so null, zero and negative values
            // all leave the length to be computed on first read, and only a positive value is
            // stored as is.
            if (Length > 0) {
                lengthIsDirty = false;
                this.length = Length.Value;
            } else {
                lengthIsDirty = true;
            }
        }

        /// <summary>
        /// A lazy iterator yielding StartPoint then EndPoint; Line returns it as its distributed
        /// point set.
        /// </summary>
        public IEnumerable<SplinePoint> StartEndPoints {
            get {
                yield return StartPoint;
                yield return EndPoint;
            }
        }

        public abstract System.Collections.Immutable.ImmutableArray<SplinePoint> GetDistributedPoints(IGCFreeOwner owner, float minChangeRadians);
        public abstract Microsoft.Xna.Framework.Vector3 SamplePoint(float percentageAlongSegment);
        public abstract void Render(IMessageRenderer renderer, ref Microsoft.Xna.Framework.Matrix world, Microsoft.Xna.Framework.Color brush, bool alsoRenderUntransformed = false);
    }
}
