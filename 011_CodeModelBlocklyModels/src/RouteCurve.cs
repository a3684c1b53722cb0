/*
 * Describes one route as a spline plus an axis remap, a sampling mode, optional bones with weights
 * and a final matrix, and turns it into sampled points. GetPoints is the main path: it can trim
 * the spline between two markers and move one marked point by a mod's offset. It then samples by
 * distance and angle or uniformly, remaps each sample's axes through the XYZCommand, and finally
 * applies Transform. GetData wraps those points in an owner-backed list, and GetMarkerPosition
 * resolves a marker name on the untrimmed spline. Copies are made with With; only the bone cache
 * is filled after construction.
 */
using CodeModel.Blockly.Models.Splines;

using Microsoft.Xna.Framework;

using Ode.Model;

using SandboxLib;
using SandboxLib.Cache;
using SandboxLib.Utils;

using System;
using System.Collections.Generic;
using System.Linq;
using CodeModel.Blockly.Models.Blocks;

using Sandbox.Visualisation;


namespace CodeModel.Blockly.Models
{

    public class RouteCurve
    {
        public readonly SplineDefinition Spline;
        public readonly XYZCommand Command;
        public readonly float RadiansChange;
        public readonly SampleType SampleType;
        public readonly int UniformSamplesToTake;
        public readonly ModelRigBone[] Bones;
        public readonly Vector4 BoneWeights;
        public readonly Matrix Transform;

        /// <summary>
        /// Built lazily by GetOdeBones and then kept for the life of the instance.
        /// </summary>
        ODEBone[] odes = null;

        public RouteCurve(SplineDefinition Spline, XYZCommand Command, float RadiansChange, SampleType SampleType = SampleType.Distributed, int UniformSamplesToTake = 10, ModelRigBone[] Bones = null, Vector4? BoneWeights = null, Matrix? Transform = null)
        {
            this.Spline = Spline;
            this.Command = Command;
            this.RadiansChange = RadiansChange;
            this.SampleType = SampleType;
            this.UniformSamplesToTake = UniformSamplesToTake;
            this.Bones = Bones;
            // The default weights put the full weight on the first bone.
            this.BoneWeights = BoneWeights ?? new Vector4(1, 0, 0, 0);
            this.Transform = Transform ?? Matrix.Identity;
        }

        /// <summary>
        /// Returns a copy with the given values replaced; a null argument keeps the current value,
        /// so this cannot set Bones back to null.
        /// </summary>
        public RouteCurve With(SplineDefinition Spline = null, XYZCommand Command = null, float? RadiansChange = null, SampleType? SampleType = null, int? UniformSamplesToTake = null, ModelRigBone[] Bones = null, Vector4? BoneWeights = null, Matrix? Transform = null) => new RouteCurve(
            Spline ?? this.Spline,
            Command ?? this.Command,
            RadiansChange ?? this.RadiansChange,
            SampleType ?? this.SampleType,
            UniformSamplesToTake ?? this.UniformSamplesToTake,
            Bones ?? this.Bones,
            BoneWeights ?? this.BoneWeights,
            Transform ?? this.Transform);


        public Vector3 SamplePosition(float percent)
        {
            return Spline.SamplePosition(percent);
        }

        /// <summary>
        /// Samples through GetPoints with no trimming and no mod, then copies the points into an
        /// OpenList sized to their count and created with the same owner.
        /// </summary>
        public RouteCurveData GetData(IGCFreeOwner owner, float minAngleRadians, bool isJoinedUpCurve = false, SampleType? overrideType = null, int? overrideUniformSamplesToTake = null)
        {
            List<SplinePoint> points = GetPoints(owner, null, minAngleRadians, isJoinedUpCurve, overrideType: overrideType, overrideUniformSamplesToTake: overrideUniformSamplesToTake);

            OpenList<SplinePoint> ol = OpenList<SplinePoint>.Create(owner, points.Count, true);
            ol.AddRange(points);
            return new RouteCurveData(ol, this, null);
        }

        public List<SplinePoint> GetPoints(IGCFreeOwner owner, ModValue mod, float minAngleRadians, bool isJoinedUpCurve, string startMarker = null, string endMarker = null, SampleType? overrideType = null, int? overrideUniformSamplesToTake = null)
        {
            SplineDefinition splineDef = Spline;
            int userOffset = 0;
            // Trimming keeps the points from the first one whose marker name contains startMarker
            // through the first one whose name contains endMarker, inclusive. A marker that is not
            // found leaves that end at the spline's start or end. Example: 6 points, start match
            // at 1 and end match at 4 give Skip(1).Take(4), which keeps points 1 to 4.
            if (startMarker != null || endMarker != null)
            {
                int start = 0, end = splineDef.Points.Length;

                if (startMarker != null)
                {
                    int f = splineDef.Points.ToList().FindIndex(p => p.HasMarkers && p.MarkerName.Contains(startMarker));
                    if (f != -1)
                        start = f;
                }

                if (endMarker != null)
                {
                    int b = splineDef.Points.ToList().FindIndex(p => p.HasMarkers && p.MarkerName.Contains(endMarker));
                    if (b != -1)
                        end = b + 1;
                }

                // Counts the user points cut off before the start so Index markers below are
                // numbered against the full spline: if one user point comes before start, the
                // first user point kept is index 1.
                userOffset = splineDef.Points.Take(start).Count(q => q.IsUserPoint == true);
                splineDef = splineDef.With(splineDef.Points.Skip(start).Take(end - start), null);
            }


            if (mod != null)
            {
                // The mod moves the matching points by its samplePoint offset before any sampling
                // happens.
                Matrix transform = Matrix.CreateTranslation(mod.samplePoint);
                MarkerType type = RouteCurveData.ParseMarker(mod.markerName, out int index);
                splineDef = splineDef.With(splineDef.Points.Select((p, i) => {
                    switch (type)
                    {
                        case MarkerType.Start:
                            if (i == 0)
                                return p.Transform(owner, ref transform);
                            break;

                        case MarkerType.Center:
                            // Center is the middle index by integer division, so both 5 points and
                            // 4 points pick index 2.
                            if (i == splineDef.Points.Length / 2)
                                return p.Transform(owner, ref transform);
                            break;

                        case MarkerType.End:
                            if (i == splineDef.Points.Length - 1)
                                return p.Transform(owner, ref transform);
                            break;

                        case MarkerType.Index:
                            // userOffset plus the count of user points before i gives this point's
                            // zero-based user index on the full spline.
                            if (p.IsUserPoint == true && userOffset + splineDef.Points.Take(i).Count(q => q.IsUserPoint == true) == index)
                                return p.Transform(owner, ref transform);
                            break;

                        case MarkerType.Custom:
                            // Custom matches by substring and moves every point whose marker name
                            // contains it, not just the first.
                            if (p.HasMarkers && p.MarkerName.Contains(mod.markerName))
                                return p.Transform(owner, ref transform);
                            break;
                    }

                    return p;
                }), null);
            }


            List<SplinePoint> output = null;
            // An explicit overrideType takes precedence over the curve's own SampleType; any value
            // other than Distributed or Uniform throws.
            switch (overrideType ?? SampleType)
            {
                case SampleType.Distributed:
                    output = splineDef.GetDistributedPoints(owner, minAngleRadians, isJoinedUpCurve);
                    break;

                case SampleType.Uniform:
                    output = splineDef.GetUniformSamples(owner, overrideUniformSamplesToTake ?? UniformSamplesToTake);
                    break;

                default:
                    throw new Exception();
            }

            // The axis remap runs on the sampled points, after sampling and before Transform, so
            // Transform acts on coordinates that are already remapped.
            for (int i = 0; i < output.Count; i++)
            {
                SplinePoint sp = output[i];
                sp.MutatePosition(Command.Process(sp.Position));
            }

            if (Transform != Matrix.Identity)
            {
                Matrix transform = Transform;
                for (int i = 0; i < output.Count; i++)
                {
                    SplinePoint sp = output[i];
                    sp.MutateTransform(ref transform);
                }
            }

            return output;
        }

        /// <summary>
        /// Needs Bones to be non-null; null bones stay null in the cached array, and later calls
        /// return that same array.
        /// </summary>
        public ODEBone[] GetOdeBones()
        {
            if (odes == null)
            {
                odes = new ODEBone[Bones.Length];
                for (int i = 0; i < Bones.Length; i++)
                    odes[i] = Bones[i]?.OdeBone;
            }
            return odes;
        }

        /// <summary>
        /// Looks markers up on the full Spline, ignoring trimming and mods, and applies only the
        /// axis remap, not Transform. A blank name returns null with no error; an unresolved name
        /// reports an error on markerBlock when one is given and returns null.
        /// </summary>
        public Vector3? GetMarkerPosition(BlocklyBlock markerBlock, string markerName)
        {
            if (string.IsNullOrWhiteSpace(markerName))
                return null;

            MarkerType type = RouteCurveData.ParseMarker(markerName, out int index);
            switch (type)
            {
                case MarkerType.Start:
                    return Command.Process(Spline.Points[0].Position);

                case MarkerType.Center:
                    return Command.Process(Spline.GetCenter());

                case MarkerType.End:
                    return Command.Process(Spline.Points.Last().Position);

                case MarkerType.Index:
                    {
                        // Starts at -1 so the first user point becomes index 0; for index 2 the
                        // third user point is returned.
                        int markerCount = -1;
                        for (int i = 0; i < Spline.Points.Length; i++)
                        {
                            if (Spline.Points[i].IsUserPoint == true)
                            {
                                markerCount++;
                                if (markerCount == index)
                                {
                                    return Command.Process(Spline.Points[i].Position);
                                }
                            }
                        }
                    }
                    break;

                case MarkerType.Custom:
                    {
                        // Returns the first point whose marker name contains markerName.
                        for (int i = 0; i < Spline.Points.Length; i++)
                        {
                            if (Spline.Points[i].HasMarkers == true)
                            {
                                if (Spline.Points[i].MarkerName.Contains(markerName) == true)
                                {
                                    return Command.Process(Spline.Points[i].Position);
                                }
                            }
                        }
                    }
                    break;
            }

            if (markerBlock != null)
                BProject.Instance.DispatchError(new BlockErrorItem(markerBlock, BlockErrorType.Error, string.Format("Marker Name '{0}' not found.", markerName), "Check the name is correct", BProject.UserSelection.ErrorTag));

            return null;
        }

        public void Visualise(MethodVisualisationPoint vis, Color brush)
        {
        }
    }
}
