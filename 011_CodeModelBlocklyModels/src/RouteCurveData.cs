/*
 * Holds a route's spline points together with its curve and UV ranges, resolves marker names to
 * positions on those points, and blends two routes point by point. Marker lookup first classifies
 * the name with ParseMarker, then picks the first point, the last point, the average position, the
 * n-th user point, or a user point whose marker name contains the text. If nothing matches, it
 * reports an error and falls back to the center. Blend pairs user points of the two surfaces in
 * order, then maps each point between paired user points to the same fractional position on the
 * past surface and interpolates by p.
 */
using CodeModel.Blockly.Models.Blocks;
using CodeModel.Blockly.Models.Splines;
using Microsoft.Xna.Framework;
using Sandbox.Visualisation;
using SandboxLib;
using SandboxLib.Cache;
using SandboxLib.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CodeModel.Blockly.Models
{
	public class RouteCurveData
	{
		public readonly OpenList<SplinePoint> Points;
		public readonly RouteCurve Curve;
		public readonly UVRange[] UVRanges;

		public RouteCurveData (OpenList<SplinePoint> points, RouteCurve routeCurve, UVRange[] uvRanges)
		{
			Points = points;
			Curve = routeCurve;
			UVRanges = uvRanges;
		}

		/// <summary>
		/// Null arguments keep the current value, so With cannot clear a field to null; it returns
		/// a new instance and leaves this one unchanged.
		/// </summary>
		public RouteCurveData With (OpenList<SplinePoint> points = null, RouteCurve routeCurve = null, UVRange[] uvRanges = null)
		{
			return new RouteCurveData (points ?? Points, routeCurve ?? Curve, uvRanges ?? UVRanges);
		}

		/// <summary>
		/// Arithmetic mean of all point positions; with no points the zero vector is divided by
		/// zero, giving NaN components.
		/// </summary>
		public Vector3 GetCenter ()
		{
			Vector3 r = Vector3.Zero;

			for (int i = 0; i < Points.Count; i++) {
				r += Points [i].Position;
			}
			r /= Points.Count;

			return r;
		}

		/// <summary>
		/// Accumulates instead of dividing, so a caller can average several curves at once: curves
		/// with 2 and 3 points leave count at 5, and dividing total by it gives the combined
		/// center.
		/// </summary>
		public void GetCenter (ref Vector3 total, ref int count)
		{
			for (int i = 0; i < Points.Count; i++) {
				total += Points [i].Position;
				count++;
			}
		}

		public Vector3 GetMarkerPosition (BlocklyBlock markerBlock, string markerName)
		{
			// Null or blank names resolve to the origin without reporting an error.
			if (string.IsNullOrWhiteSpace (markerName)) {
				return Vector3.Zero;
			}

			int index;
			MarkerType marker = ParseMarker (markerName, out index);
			switch (marker) {
			case MarkerType.Start:
				return Points [0].Position;

			case MarkerType.Center:
				return GetCenter ();

			case MarkerType.End:
				return Points.Last ().Position;

			// Counts only user points, zero-based, skipping generated ones: ":2" returns the third
			// user point; ":-1" never matches because ii is already 0 at the first comparison.
			case MarkerType.Index:
				int ii = -1;
				for (int i = 0; i < Points.Count; i++) {
					if (Points [i].IsUserPoint) {
						ii++;
						if (ii == index) {
							return Points [i].Position;
						}
					}
				}
				break;

			// Substring match, so "gate" also matches a point named "gate2"; the first matching
			// user point wins.
			case MarkerType.Custom:
				for (int i = 0; i < Points.Count; i++) {
					if (Points [i].IsUserPoint && Points [i].HasMarkers) {
						if (Points [i].MarkerName.Contains (markerName)) {
							return Points [i].Position;
						}
					}
				}
				break;
			}

			// Reached only when an Index or Custom lookup finds nothing; the error is tied to the
			// block and the center is still returned so the caller gets a usable position.
			BProject.Instance.DispatchError (new BlockErrorItem (
				markerBlock,
				BlockErrorType.Error,
				string.Format ("Marker Name '{0}' not found.", markerName),
				"Check the name is correct",
				BProject.UserSelection.ErrorTag
			));
			return GetCenter ();
		}

		/// <summary>
		/// Only ":start", ":end" and ":center" (exact, lowercase) are keywords, and ":" followed by
		/// an integer is an index; everything else, such as "start" or ":foo", is Custom with index
		/// -1.
		/// </summary>
		public static MarkerType ParseMarker (string markerName, out int index)
		{
			if (markerName.StartsWith (":")) {
				string tmp = markerName.Substring (1);
				switch (tmp) {
				case "start":
					index = -1;
					return MarkerType.Start;

				case "end":
					index = -1;
					return MarkerType.End;

				case "center":
					index = -1;
					return MarkerType.Center;

				default:
					if (int.TryParse (tmp, out index)) {
						return MarkerType.Index;
					}
					break;
				}
			}

			index = -1;
			return MarkerType.Custom;
		}

		/// <summary>
		/// Builds a new surface with nextSurface's point count, point data and curve but
		/// pastSurface's UV ranges, each position interpolated by p toward its matched past-surface
		/// position; new points are allocated through owner.
		/// </summary>
		[AlgorithmVisualisation]
		public static RouteCurveData Blend (IGCFreeOwner owner, RouteCurveData pastSurface, RouteCurveData nextSurface, float p)
		{
			var vis = Sandbox.Visualisation.Global.H.Info ("Blend", Color.Green, false, true);
			var pointMap = new List<int[]> (nextSurface.Points.Count / 2);
			int lastPairPointStart = 0;

			//Build a list of user pairs that need to be blended.
			for (int i = 0; i < nextSurface.Points.Count; i++) {
				if (nextSurface.Points [i].IsUserPoint) {
					//This is a user point, find the next user point in pastSurface
					bool found = false;
					for (int ii = lastPairPointStart; ii < pastSurface.Points.Count; ii++) {
						if (pastSurface.Points [ii].IsUserPoint) {
							pointMap.Add (new int[] { i, ii });
							lastPairPointStart = ii + 1;
							found = true;
							break;
						}
					}

					//can't match points - hopefully this never happens (it should have been through validate)
					if (!found) {
						BProject.Instance.DispatchError (new BlockErrorItem (null, BlockErrorType.Warning, "Blend internal failure - Unmatched user point count", ""));
						return nextSurface;
					}
				}
			}

			OpenList<SplinePoint> newSecondaryPoints = OpenList<SplinePoint>.Create (owner, nextSurface.Points.Count);

			//Visualise the old surfaces
			pastSurface.Visualise (vis, Color.Red);
			nextSurface.Visualise (vis, Color.Green, Matrix.CreateTranslation (0, 0, 100));

			//Set up a range of percents for each pair
			float[] ourRange = new float[2];
			float[] theirRange = new float[2];

			//Iterate our lists of matched pairs, Validated at compile stage to match in count and type
			for (int i = 0; i < pointMap.Count; i++) {
				//Get the our current and the next user point
				int ourUserCurrent = pointMap [i] [0];
				int theirUserCurrent = pointMap [i] [1];
				int theirUserLast = theirUserCurrent;

				ourRange [0] = nextSurface.Points [ourUserCurrent].Percent;
				theirRange [0] = pastSurface.Points [theirUserCurrent].Percent;

				int ourUserNext, theirUserNext;

				// A span ends at the next pair's user point; the last span runs to the end of the
				// list with an end percent of 1.
				if (i < pointMap.Count - 1) {
					int[] nextRange = pointMap [(i + 1) % pointMap.Count];
					ourUserNext = nextRange [0];
					theirUserNext = nextRange [1];

					ourRange [1] = nextSurface.Points [ourUserNext].Percent;
					theirRange [1] = pastSurface.Points [theirUserNext].Percent;
				} else {
					ourUserNext = nextSurface.Points.Count;
					theirUserNext = pastSurface.Points.Count;
					ourRange [1] = 1;
					theirRange [1] = 1;
				}

				for (int ii = ourUserCurrent; ii < ourUserNext; ii++) {
					SplinePoint our = nextSurface.Points [ii];
					Vector3 newPos = Vector3.Zero;

					//Calculate our percent in this range
					float ourPercentInRange = PercentInRange (our.Percent, ourRange);

					// The span's user point blends straight with its partner, and the search start
					// moves past that partner.
					if (ii == ourUserCurrent) {
						//Use user points
						newPos = nextSurface.Points [ourUserCurrent].Position.InterpolatePosition (pastSurface.Points [theirUserLast].Position, p);
						VisLine (vis, our.Position, pastSurface.Points [theirUserLast].Position, Color.Blue);
						theirUserLast++;
					} else {
						bool found = false;
						// Scans past-surface points in the span for the first whose normalised
						// percent reaches ours.
						for (int iii = theirUserLast; iii < theirUserNext; iii++) {
							SplinePoint their = pastSurface.Points [iii];
							float theirPercentInRange = PercentInRange (their.Percent, theirRange);

							if (theirPercentInRange == ourPercentInRange) {
								VisLine (vis, our.Position, their.Position, Color.Yellow);
								newPos = our.Position.InterpolatePosition (their.Position, p);
								theirUserLast = iii + 1;
							} else if (theirPercentInRange > ourPercentInRange) {
								SplinePoint lastPoint = pastSurface.Points [iii - 1];
								float lastPercent = PercentInRange (lastPoint.Percent, theirRange);

								float totalPercent = theirPercentInRange - lastPercent;
								float realPercent = ourPercentInRange - lastPercent;

								var percentPoint = lastPoint.Position.InterpolatePosition (their.Position, realPercent / totalPercent);
								VisLine (vis, our.Position, percentPoint, Color.MonoGameOrange);

								newPos = our.Position.InterpolatePosition (percentPoint, p);

								theirUserLast = iii;
							} else if (iii == theirUserNext - 1) {
								//Still not at a valid point - the last point searched, 
								//fall back to interpolating to a line section
								int theirNextStart = (i == pointMap.Count - 1) ? 0 : pointMap [(i + 1) % pointMap.Count] [1];
								SplinePoint theirNextPoint = pastSurface.Points [theirNextStart];

								float totalPercent = 1 - theirPercentInRange;
								float realPercent = ourPercentInRange - theirPercentInRange;

								var percentPoint = their.Position.InterpolatePosition (theirNextPoint.Position, realPercent / totalPercent);
								VisLine (vis, our.Position, percentPoint, Color.LightGreen);

								newPos = our.Position.InterpolatePosition (percentPoint, p);

								theirUserLast = iii;
							} else {
								continue;
							}
							found = true;
							break;
						}

						//can't match points - hopefully this never happens (it should have been through validate)
						if (!found) {
							BProject.Instance.DispatchError (new BlockErrorItem (null, BlockErrorType.Warning, "Blend internal failure - Unmatched generated point count", ""));
							return nextSurface;
						}
					}

					//build the new list of points
					var newPoint = our.With (owner, newPos);
					newSecondaryPoints.Add (newPoint);

					VisLastLine (vis, newSecondaryPoints, Color.Green);
				}
			}

			return new RouteCurveData (newSecondaryPoints, nextSurface.Curve, pastSurface.UVRanges);
		}

		static float PercentInRange (float percent, float[] percentRange)
		{
			// Gives 0 at the range start and 1 at its end; equal endpoints divide by zero.
			return (percent - percentRange [0]) / (percentRange [1] - percentRange [0]);
		}

		public void Visualise (MethodVisualisationPoint vis, Color brush, Matrix? world = null)
		{
			if (!VisualisationCore.On) {
				return;
			}
		}

		static void VisLine (MethodVisualisationPoint vis, Vector3 p1, Vector3 p2, Color brush)
		{
			if (!VisualisationCore.On) {
				return;
			}
		}

		static void VisLastLine (MethodVisualisationPoint vis, OpenList<SplinePoint> points, Color brush)
		{
			if (!VisualisationCore.On) {
				return;
			}

			// A line needs two points; this targets the segment just appended.
			if (points.Count < 2) {
				return;
			}

			var p1 = points [points.Count - 2];
			var p2 = points [points.Count - 1];
		}
	}
}
