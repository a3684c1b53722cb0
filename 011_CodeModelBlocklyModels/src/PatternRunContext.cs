/*
 * Holds the state of one pattern run: it turns the position, scale and rotation curves into point
 * lists, splits them into sections at marker points, and steps through them to place surfaces.
 * SetupCurvesForSeekingWhereNeeded must run first, since it builds the lists and sections and sets
 * seekIsReady. SeekNext then yields one seek point per position point, crossing section boundaries
 * and setting rig bones on the way. AddSurface turns a seek point into a transform, applies it to
 * a surface template and hands the result to the instance. Face direction, last positions and the
 * accumulated surface rotation carry over between calls, so the order of calls matters.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Sandbox.Visualisation;
using SandboxLib;
using SandboxLib.Shapes._3D;
using CodeModel.Blockly.Models.Blocks;
using CodeModel.Blockly.Models.Compose;
using CodeModel.Blockly.Models.Splines;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using SandboxLib.Cache;
using SandboxLib.Utils;

namespace CodeModel.Blockly.Models {
	/// <summary>
	/// Stores all the variables for a pattern that is being run
	/// </summary>
	public class PatternRunContext {
		/// <summary>
		/// The pattern instance being built; the constructor binds the layer and its rig to it.
		/// </summary>
		public readonly PatternInstance instance;
		public readonly PatternLayer layer;

		/// <summary>
		/// The surface that was active before the last SetActiveSurface call.
		/// </summary>
		public RouteCurveData LastActiveSurface;
		public RouteCurveData ActiveSurface;

		/// <summary>
		/// If null, no modifier is applied to this process.
		/// Must apply before SetupProcesses.
		/// </summary>
		public List<AddProcessModItem> Mods;
		/// <summary>
		/// GetMod reads this with .Value, so it must be set before GetMod runs whenever a matching
		/// mod with a curve exists, or the read throws.
		/// </summary>
		public float? ModIteratePercent;

		public SetCurveProcessItem PositionCurve;
		public SetCurveProcessItem ScaleCurve;
		public SetCurveProcessItem RotationCurve;

		public List<AddProcessProcessItem> AddedProcesses = new List<AddProcessProcessItem>();

		/// <summary>
		/// When set, these override the base curves through the Actual* properties.
		/// </summary>
		public SetCurveProcessItem ReplacementPositionCurve;
		public SetCurveProcessItem ReplacementScaleCurve;
		public SetCurveProcessItem ReplacementRotationCurve;

		/// <summary>
		/// Built by SetupCurvesForSeekingWhereNeeded. The scale list can be the very same list
		/// object as the position list when the scale curve yields no points.
		/// </summary>
		internal List<SplinePoint> fullSeekPositionCurve;
		internal List<SplinePoint> fullSeekScaleCurve;
		internal List<SplinePoint> fullSeekRotationCurve;

		/// <summary>
		/// Null until setup runs; currentSection indexes into it.
		/// </summary>
		internal List<CurveSection> sections;
		internal int currentSectionIndex;
		/// <summary>
		/// The end marker of the previous setup, passed as the start marker on the next one.
		/// </summary>
		internal string lastEndMarker;

		private bool seekIsReady;
		/// <summary>
		/// Index into the current section's position list; the scale and rotation indices advance
		/// in step with it.
		/// </summary>
		internal int seekPosition;
		internal int seekScalePosition;
		internal int seekRotationPosition;
		/// <summary>
		/// When set, GetRadianAngle uses this instead of the value it is given.
		/// </summary>
		internal float? overrideCurveRadians;
		internal ComposeOptions options;

		/// <summary>
		/// Set on the first setup that finds a position curve; SeekNext reads .Value when it sets
		/// the rig end point.
		/// </summary>
		public Vector3? firstDirFallback;

		/// <summary>
		/// Passed to AddExtrudeSurfacesGroup; AddGroup sets it back to true after each call.
		/// </summary>
		private bool reuseGroup = true;

		public BlendCurveData CurrentBlendData;

		/// <summary>
		/// The pattern blocks on the current nesting chain, this pattern's block included.
		/// </summary>
		public ImmutableHashSet<BlocklyBlock> patternRecursionHeirarchy;

		/// <summary>
		/// Created lazily by AddToVis as three vertex lists, one per curve kind.
		/// </summary>
		internal List<List<VertexPositionColor>> pathVisualisers = new List<List<VertexPositionColor>>(3);

		/// <summary>
		/// prevPosCurve_LastPosUsed is added to every processed position point, while
		/// currentPosCurve_LastPosUsed records the last position SeekNext returned.
		/// </summary>
		public Vector3 prevPosCurve_LastPosUsed = Vector3.Zero;
		public Vector3 currentPosCurve_LastPosUsed = Vector3.Zero;
		/// <summary>
		/// Replaced by firstDirFallback on the first setup when no end marker was used before.
		/// </summary>
		public Vector3 currentPosCurve_LastFaceDirUsed = Vector3.Forward;

		#region AddSurface variables
		/// <summary>
		/// The first AddSurface builds its orientation from scratch, and later calls rotate the
		/// stored normal and rotation from one surface to the next.
		/// </summary>
		public bool isFirstSurface = true;
		public Matrix lastFaceDirRotation;
		public Vector3 lastSurfaceNormal;
		#endregion
		#region AddExtrude variables
		/// <summary>
		/// Used by SortOutLastPointWithEndMarker to tell whether the current extrude block is the
		/// last one.
		/// </summary>
		public int ExtrudeBlocksCount;
		public int ExtrudeBlockIndex;
		#endregion
		#region Physics
		public bool runPhysics;
		#endregion

		/// <summary>
		/// Uses mutLayer if given, otherwise a new layer for layerBlock, and binds either one to
		/// the instance and its rig. ImmutableHashSet.Add returns a new set, so the caller's
		/// recursion set stays unchanged.
		/// </summary>
		public PatternRunContext(PatternInstance instance, ComposeLayerBlock layerBlock = null, PatternLayer mutLayer = null, ImmutableHashSet<BlocklyBlock> prevPatternRecursionHeirarchy = null) {
			this.instance = instance;
			layer = mutLayer ?? new PatternLayer(layerBlock);
			layer.PatternInstance = instance;
			layer.rig = instance.rig;
			patternRecursionHeirarchy = (prevPatternRecursionHeirarchy ?? ImmutableHashSet<BlocklyBlock>.Empty).Add((BlocklyBlock)instance.pattern.Block);
		}
		/// <summary>
		/// A replacement curve wins over the base curve whenever it is non-null.
		/// </summary>
		public SetCurveProcessItem ActualPositionCurve => ReplacementPositionCurve ?? PositionCurve;
		public SetCurveProcessItem ActualScaleCurve => ReplacementScaleCurve ?? ScaleCurve;
		public SetCurveProcessItem ActualRotationCurve => ReplacementRotationCurve ?? RotationCurve;

		public void SetActiveSurface(RouteCurveData surface) {
			LastActiveSurface = ActiveSurface;
			ActiveSurface = surface;
		}
		/// <summary>
		/// Only extrudes create a surface group.
		/// </summary>
		public void AddGroup(bool isExtrude) {
			if (isExtrude) instance.AddExtrudeSurfacesGroup(reuseGroup);
			reuseGroup = true;
		}

		/// <summary>
		/// Null once the index passes the last section, which SeekNext treats as the end of the
		/// pattern. It needs sections to be built, and SeekNext checks seekIsReady before it reads
		/// this.
		/// </summary>
		public CurveSection currentSection => currentSectionIndex >= sections.Count?null: sections[currentSectionIndex];

		/// <summary>
		/// The lists are rebuilt on the first call or whenever a previous or new end marker is
		/// involved. The sections are always re-split and restarted from index 0.
		/// </summary>
		public void SetupCurvesForSeekingWhereNeeded(string endMarker = null) {
			var prevMarker = lastEndMarker;
			// True whenever either marker is non-null, even if both are the same marker.
			bool changingSideOfMarker = prevMarker != null || endMarker != null;

			// Without a position curve, seeking is turned off and SeekNext returns false.
			if (ActualPositionCurve?.GetCurve(this) == null) {
				seekIsReady = false;
				return;
			}

			// Runs only once per run, falling back to Forward, and also sets the instance's first
			// face dir and the rig's main bone axis.
			if (firstDirFallback == null) {
				firstDirFallback = ActualPositionCurve.GetFirstDir(this) ?? Vector3.Forward;
				if (lastEndMarker == null)
					currentPosCurve_LastFaceDirUsed = firstDirFallback.Value;
				instance.firstFaceDir = firstDirFallback.Value;
				instance.rig.boneMainAxis = firstDirFallback.Value;
			}

			if (fullSeekPositionCurve == null || changingSideOfMarker) {
				// The points come from the position mod and the range between the previous and new
				// markers.
				fullSeekPositionCurve = ActualPositionCurve.GetPoints(this, GetMod("position"), prevMarker, endMarker);
				if (fullSeekPositionCurve == null || fullSeekPositionCurve.Count == 0) {
					seekIsReady = false;
					return;
				}
				seekPosition = 0;

				// Ending at a marker means the last point must be trimmed or stripped of its bone
				// for the next extrude block.
				if (endMarker != null)
					SortOutLastPointWithEndMarker(fullSeekPositionCurve);
			}
			if (fullSeekScaleCurve == null || changingSideOfMarker) {
				// With no scale points, the position list itself is used as the scale list.
				fullSeekScaleCurve = ActualScaleCurve?.GetPoints(this, GetMod("scale"), prevMarker, endMarker);
				if (fullSeekScaleCurve == null || fullSeekScaleCurve.Count == 0)
					fullSeekScaleCurve = fullSeekPositionCurve;
				else if (endMarker != null)
					SortOutLastPointWithEndMarker(fullSeekScaleCurve);
				seekScalePosition = 0;
			}
			// Rotation points are only rebuilt when a rotation curve exists; otherwise the list
			// keeps its earlier value.
			if ((fullSeekRotationCurve == null || changingSideOfMarker) && ActualRotationCurve != null) {
				fullSeekRotationCurve = ActualRotationCurve.GetPoints(this, GetMod("rotation"), prevMarker, endMarker);
				seekRotationPosition = 0;
				if (endMarker != null && fullSeekRotationCurve != null && fullSeekRotationCurve.Count > 0)
					SortOutLastPointWithEndMarker(fullSeekRotationCurve);
			}

			// The final argument compares spline objects by reference. It is true only when scale
			// and position come from the same spline, and then the scale list gets no separate
			// percent pass.
			sections = SplitIntoNamedSections(fullSeekPositionCurve, fullSeekScaleCurve, fullSeekRotationCurve, (object)ActualPositionCurve.GetCurve(this).Spline == (object)ActualScaleCurve?.GetCurve(this)?.Spline);
			currentSectionIndex = 0;

			seekIsReady = true;
			// Remembering the marker makes the next call start from it.
			lastEndMarker = endMarker;
		}

		/// <summary>
		/// Corrects each extrude segment's end position and face dir to match the start of the next segment.
		/// </summary>
		private void SortOutLastPointWithEndMarker(List<SplinePoint> curve) {
			// For every extrude block but the last, the final point is dropped because the next
			// block starts there. For example, with ExtrudeBlocksCount 3, blocks 0 and 1 drop it
			// and block 2 keeps it.
			if (ExtrudeBlockIndex < ExtrudeBlocksCount - 1) // Not the last one
				curve.RemoveAt(curve.Count - 1);

			// Remove the bones from the last point if there is no next block since the next block is where they need to start
			var lastPoint = curve[curve.Count - 1];
			// On the last block, the final point keeps its position but loses its bone name.
			if (ExtrudeBlockIndex >= ExtrudeBlocksCount - 1 && lastPoint.IsBoneStart)
				curve[curve.Count - 1] = lastPoint.With(lastPoint.Owner, BoneName: "");
		}

		/// <summary>
		/// Walks the position list and starts a section at each marker point, named by its first
		/// marker. The section runs up to the next point that has markers. The scale and rotation
		/// lists then take points until one shares a marker name with that ending point, and the
		/// section's lists are re-percented and aligned.
		/// </summary>
		private List<CurveSection> SplitIntoNamedSections(
			List<SplinePoint> posCurve, List<SplinePoint> scaleCurve, List<SplinePoint> rotCurve,
			bool scaleCurveIsPosCurve) {

			// With no position points there are no sections.
			if (posCurve == null) return null;
			if (scaleCurve == null && rotCurve == null) {
				// A lone position list needs no percent pass or alignment.
				return new List<CurveSection> { new CurveSection(null, posCurve) }; // There is only the position curve so it is all one section with no name
			}

			List<CurveSection> sections = new List<CurveSection>();
			int posCurveIndex = 0, scaleCurveIndex = 0, rotCurveIndex = 0;
			while (posCurveIndex < posCurve.Count) {
				// Stays null when no later marker exists, so the scale and rotation loops take
				// every remaining point.
				OpenList<string> endPosMarkers = null;
				// Process position curve:
				var section = new CurveSection(posCurve[posCurveIndex].MarkerName?.FirstOrDefault());

				// The first point is added whatever its markers, so the marker point that ended
				// the previous section starts this one.
				section.posCurve.Add(posCurve[posCurveIndex]); // Add marker point to both sections
				posCurveIndex++;
				for (; posCurveIndex < posCurve.Count; posCurveIndex++) {
					var p = posCurve[posCurveIndex];
					if (p.HasMarkers) {
						endPosMarkers = p.MarkerName;
						break;
					}
					section.posCurve.Add(p);
				}
				// Process scale curve:
				bool hasReachedEndScaleCurveEarly = false;
				if (scaleCurve != null) {
					for (; scaleCurveIndex < scaleCurve.Count; scaleCurveIndex++) {
						var p = scaleCurve[scaleCurveIndex];
						// The matching point is left unconsumed, so it becomes the first scale
						// point of the next section.
						if (endPosMarkers != null && p.HasMarkers && p.MarkerName.Any(n => endPosMarkers.Contains(n)))
							break;
						section.scaleCurve.Add(p);
					}
					// The flag is named for scale, but a rotation list running out sets it too.
					if (scaleCurveIndex >= scaleCurve.Count)
						hasReachedEndScaleCurveEarly = true;
				}
				// Process rotation curve:
				if (rotCurve != null) {
					for (; rotCurveIndex < rotCurve.Count; rotCurveIndex++) {
						var p = rotCurve[rotCurveIndex];
						if (endPosMarkers != null && p.HasMarkers && p.MarkerName.Any(n => endPosMarkers.Contains(n)))
							break;
						section.rotCurve.Add(p);
					}
					if (rotCurveIndex >= rotCurve.Count)
						hasReachedEndScaleCurveEarly = true;
				}

				// If a scale or rotation list holds no matching marker, everything left goes into
				// this section. For example, if position has marker A at index 5 and scale has no
				// A, scale takes all its points, and position points from 5 on are appended,
				// leaving a single section.
				if (hasReachedEndScaleCurveEarly && posCurveIndex < posCurve.Count) {
					// We ran out of scale curve points before the pos curve, so keep going til we reach the end of the pos curve
					for (; posCurveIndex < posCurve.Count; posCurveIndex++) {
						var p = posCurve[posCurveIndex];
						section.posCurve.Add(p);
					}
					if (scaleCurve != null)
						for (; scaleCurveIndex < scaleCurve.Count; scaleCurveIndex++) {
							var p = scaleCurve[scaleCurveIndex];
							section.scaleCurve.Add(p);
						}
					if (rotCurve != null)
						for (; rotCurveIndex < rotCurve.Count; rotCurveIndex++) {
							var p = rotCurve[rotCurveIndex];
							section.rotCurve.Add(p);
						}
				}

				if (section.posCurve.Count > 0) {
					// When scale and position share a spline, the scale list is left out, so only
					// position percents are computed and aligned.
					var allLists = section.GetDistinctLists(null);
					if (scaleCurveIsPosCurve)
						allLists.Remove(section.scaleCurve);

					// In case there are 2 separate curves for position and scale...
					Vector3 scaleMainAxis = Vector3Ext.DirFromTo(fullSeekScaleCurve[0].Position, fullSeekScaleCurve.Last().Position);
					scaleMainAxis = Vector3Ext.MaxVectorOne(Vector3Ext.Abs(scaleMainAxis));
					
					// FillOutPoints needs every list to run from percent 0 to 1; otherwise it
					// leaves the lists unaligned.
					for (int i = 0; i < allLists.Count; i++)
						SplineDefinition.CalculatePercentages(allLists[i], (scaleCurveIsPosCurve || allLists[i] != section.scaleCurve) ? (Func<Vector3, Vector3>)null : p => p * scaleMainAxis);

					// Aligning gives the lists equal counts, so SeekNext can read scale and
					// rotation at the same index as position.
					FillOutPoints(allLists);
					sections.Add(section);
				}
			}
			return sections;
		}

		public bool SeekNext(out PatternSeekPoint seekPoint) {
			// A default point with false marks the end, or a setup that never succeeded.
			if (!seekIsReady || currentSection == null) {
				seekPoint = default(PatternSeekPoint);
				return false;
			}
			// Section exhausted: all three indices reset and blend data advances. Every section
			// holds at least one position point, so the recursion goes at most one level before it
			// returns a point or false.
			if (seekPosition >= currentSection.posCurve.Count) {
				currentSectionIndex++;
				seekPosition = 0; seekScalePosition = 0; seekRotationPosition = 0;
				CurrentBlendData?.MoveNextSection();
				return SeekNext(out seekPoint);
			}

			var posCurve = currentSection.posCurve;
			// The scale and rotation lists may be shorter, which gives null and so no scale or
			// rotation value for that point.
			var point = posCurve.ElementAtOrDefault(seekPosition);
			var scalePoint = currentSection.scaleCurve?.ElementAtOrDefault(seekScalePosition);
			var rotPoint = currentSection.rotCurve?.ElementAtOrDefault(seekRotationPosition);

			Vector3 position = prevPosCurve_LastPosUsed + PositionCommand(point);
			Vector3 faceDir = CalculateFaceDir(position);

			#region Bones
			// This is the last point of the current section, not of the whole pattern.
			bool isLastPointOfCurve = seekPosition == posCurve.Count - 1;

			if (point.IsBoneStart) {
				instance.rig.SetBone(position, point, false);
				// The warning is raised only on the final point of the final section.
				if (isLastPointOfCurve && currentSectionIndex == sections.Count - 1)
					BProject.Instance.DispatchError(new BlockErrorItem(instance.pattern.Block, BlockErrorType.Warning, "Bone on Last Point of Pattern. This may produce incorrect results as it will affect only a single surface.", "Remove the bone name from the point."));
			}
			else if (isLastPointOfCurve)
				instance.rig.SetEndPoint(position, firstDirFallback.Value);
			#endregion

			seekPoint = new PatternSeekPoint(
				isUserPoint: point.IsUserPoint,
				position: position,
				percent: point.Percent,
				markerNames: point.MarkerName,
				uvRanges: point.UVRanges,
				faceDir: faceDir,
				scale: scalePoint != null ? (ActualScaleCurve ?? ActualPositionCurve).command.Process(scalePoint.Position, true) : (Vector3?)null,
				rotation: rotPoint != null ? (ActualRotationCurve ?? ActualPositionCurve).command.Process(rotPoint.Position, false) : (Vector3?)null
			);

			// Stored for CalculateFaceDir's fallback on the next call.
			currentPosCurve_LastPosUsed = position;
			currentPosCurve_LastFaceDirUsed = faceDir;

			// All three indices move together, so index i of scale and rotation pairs with index i
			// of position.
			seekPosition++;
			seekScalePosition++;
			seekRotationPosition++;
			return true;
		}

		/// <summary>
		/// Looks ahead, across section ends if needed, for the next processed position that differs
		/// from this one, and points toward it. For example, with processed points (0,0,0),
		/// (0,0,0), (1,0,0), the first point skips the duplicate and faces (1,0,0).
		/// </summary>
		private Vector3 CalculateFaceDir(Vector3 position) {
			Vector3 nextPosition = position;
			int nextSeekPosition = seekPosition;
			int nextSectionIndex = currentSectionIndex;
			// Peek forward until we find a position that has an angle between it and position
			do {
				if (nextSeekPosition + 1 < sections[nextSectionIndex].posCurve.Count)
					nextSeekPosition++;
				else if (nextSectionIndex + 1 < sections.Count) {
					nextSectionIndex++;
					nextSeekPosition = 0;
				}
				else break;
				// We can't skip the pose command because the curve still needs to be spaced out uniformly, given that
				//		diff poses have different space expectations
				nextPosition = prevPosCurve_LastPosUsed + PositionCommand(sections[nextSectionIndex].posCurve[nextSeekPosition]);
			} while (nextPosition == position);
			Vector3 faceDir = Vector3Ext.DirFromTo(position, nextPosition);
			// At the very last point no later position exists, so the direction falls back to
			// coming from the previous position used, and then to the previous face dir.
			if (Vector3Ext.IsZeroOrNaN(faceDir)) {
				// We need to figure out the bend between the last position used and this position
				faceDir = Vector3Ext.DirFromTo(currentPosCurve_LastPosUsed, position);
				if (Vector3Ext.IsZeroOrNaN(faceDir))
					faceDir = currentPosCurve_LastFaceDirUsed; // Give up and just use the previous face dir
			}
			return faceDir;
		}

		/// <summary>
		/// Makes several point lists share the same percents at the same indices by inserting
		/// interpolated points, then pads them to equal length. It returns false and changes
		/// nothing if there are fewer than two lists or any list has fewer than two points or does
		/// not span 0 to 1.
		/// </summary>
		public static bool FillOutPoints(List<List<SplinePoint>> allPointLists) {
			// If there is more than a single list of points, we need to interpolate some points
			if (allPointLists.Count <= 1)
				return false;

			// Also, we need to make sure there is either 0 or 1.0 percents on both ends of the list
			for (int i = 0; i < allPointLists.Count; i++) {
				var list = allPointLists[i];
				if (list.Count < 2 || list[0].Percent != 0f || list.Last().Percent != 1f)
					return false;
			}

			// We then need to make all lists contain the same number of percents on corresponding indicies.
			// To do that we will interpolate points in the lists to make new corresponding percent indicies.
			var pointers = new int[allPointLists.Count]; // Stores the current index we are up to in each list

			// The loop ends once every list's pointer has reached its last point.
			int atEndCount = 0; // Stores the amount of lists that are at their last point
			while (atEndCount < pointers.Length) {
				// Find the next percent to interpolate lists up until
				int smallestPointerIndex = -1;
				// Ties go to the longer list.
				float smallestPercent = float.MaxValue;
				for (int i = 0; i < allPointLists.Count; i++) {
					float thisPercent = allPointLists[i][pointers[i]].Percent;
					if (thisPercent < smallestPercent) {
						smallestPointerIndex = i;
						smallestPercent = thisPercent;
					}
					else if (thisPercent == smallestPercent && allPointLists[i].Count > allPointLists[smallestPointerIndex].Count) {
						// We ended up with this because two markers ended up at the same point. Order doesn't matter.
						smallestPointerIndex = i;
						smallestPercent = thisPercent;
					}
				}

				bool listReachedLimit = false;
				for (int i = 0; i < allPointLists.Count; i++) {
					// Growth stops once any list reaches 1000 points.
					if (allPointLists[i].Count >= 1000) {
						listReachedLimit = true;
						break;
					}
					if (i != smallestPointerIndex) {
						int pointer = pointers[i];
						var list = allPointLists[i];
						// On the first pass all percents are 0, so nothing is inserted and
						// pointer-1 is never -1. For example, with A [0,0.5,1] and B [0,1], the
						// second pass picks 0.5 and inserts a B point halfway between B[0] and
						// B[1], giving [0,0.5,1].
						if (list[pointer].Percent - smallestPercent > 0.000001f || pointer >= list.Count - 1) {
							var p1 = list[pointer - 1];
							var p2 = list[pointer];
							var vector = p2.Position - p1.Position;
							var dist = p2.Percent - p1.Percent;
							float interpolateLerpValue = (smallestPercent - p1.Percent) / dist;

							// Add a new point to the list that is the same %
							var sampleList = allPointLists[0];
							// Inserted points get user point id -2 and no marker. Their UV flag
							// follows list 0's point at the same index.
							var newPoint = p1.With(p1.Owner, p1.Position + (vector * interpolateLerpValue), Percent: smallestPercent, UserPointId: -2, MarkerName: new OpenList<string>(0), UVRanges: sampleList[pointer - 1].UVEnabled ? UVRange.UVIsEnabledButNoRanges : null);
							newPoint.MarkerName = null;
							// The pointer must stay on the same original point after the insertion
							// shifts it right.
							if (pointer >= list.Count - 1)
								pointers[i]++; // If we are going to add a new point to the end, b is no longer the end, it is one more position over, therefore move the pointer
							list.Insert(pointer, newPoint);
						}
					}
				}
				if (listReachedLimit)
					break;

				// Move smallestPointer up one and introspect
				for (int i = 0; i < allPointLists.Count; i++) {
					int pointer = pointers[i];
					var list = allPointLists[i];
					if (pointer < list.Count - 1) {
						pointer++;
						pointers[i] = pointer;
						if (pointer >= list.Count - 1)
							atEndCount++;
					}
				}
			}

			// Now we need to make sure all the lists have the same number of points in them
			int maxCount = allPointLists.Select(a => a.Count).Max();
			for (int i = 0; i < allPointLists.Count; i++) {
				var list = allPointLists[i];
				int diff = maxCount - list.Count;
				if (diff > 0) {
					for (int j = 0; j < diff; j++) { // Start off by making a copy of the last point diff number of times
						var lastP = list.Last();
						list.Add(lastP.With(lastP.Owner, Position: null, Percent: null, UserPointId: null, MarkerName: null, BoneName: null));
					}
				}
			}

			return true;
		}

		[AlgorithmVisualisation]
		public void AddSurface(IGCFreeOwner owner, RouteCurveData surfaceTemplate, PatternSeekPoint seekPoint, bool isExtrude, bool allowFlip, ComposeOptions options) {
			#region Surface Section - Local space
			var v = Sandbox.Visualisation.Global.H.Info("AddSurface", Color.Green, false, true);

			// XNA uses row vectors, so the transform applies scale, then face rotation, then user
			// rotation, then translation.
			var transformMatrix = Matrix.Identity;
			if (seekPoint.scale.HasValue)
				transformMatrix *= Matrix.CreateScale(seekPoint.scale.Value);
			if (seekPoint.faceDir.HasValue && !seekPoint.faceDir.Value.IsNaN())
				if (isFirstSurface) {
					// The first surface orients it based on the first face dir command
					Vector3 preferedMainAxis = Vector3.Forward;
					// The first surface rotates Forward toward a main axis taken from the face
					// dir, then rotates exactly onto the face dir, storing the resulting normal
					// and combined rotation.
					Vector3 wantedMainAxis = seekPoint.faceDir.Value.MaxVector().SetNormalisedSignOf(preferedMainAxis);
					var initialRotation = preferedMainAxis.GetRotationMatrix(wantedMainAxis);
					Vector3 initialFaceDir = Vector3.Transform(preferedMainAxis, initialRotation);
					var finalRotation = initialFaceDir.GetRotationMatrix(seekPoint.faceDir.Value, false, v, seekPoint.position);
					lastSurfaceNormal = Vector3.Transform(initialFaceDir, finalRotation);
					lastFaceDirRotation = initialRotation * finalRotation;

					Matrix.Multiply(ref transformMatrix, ref lastFaceDirRotation, out transformMatrix);
					isFirstSurface = false;
				} else {
					// Later surfaces rotate the stored normal onto the new face dir and append
					// that rotation, so orientation builds up from surface to surface.
					var rotation = lastSurfaceNormal.GetRotationMatrix(seekPoint.faceDir.Value, false, v, seekPoint.position);
					Vector3.Transform(ref lastSurfaceNormal, ref rotation, out lastSurfaceNormal);
					lastFaceDirRotation = lastFaceDirRotation * rotation;

					Matrix.Multiply(ref transformMatrix, ref lastFaceDirRotation, out transformMatrix);
				}
			if (seekPoint.rotation.HasValue) {
				var rotMat = Matrix.Identity;
				// Rotation values are degrees applied in X, Y, Z order, and zero axes are skipped.
				if (seekPoint.rotation.Value.X != 0) rotMat *= Matrix.CreateRotationX(MathHelper.ToRadians(seekPoint.rotation.Value.X));
				if (seekPoint.rotation.Value.Y != 0) rotMat *= Matrix.CreateRotationY(MathHelper.ToRadians(seekPoint.rotation.Value.Y));
				if (seekPoint.rotation.Value.Z != 0) rotMat *= Matrix.CreateRotationZ(MathHelper.ToRadians(seekPoint.rotation.Value.Z));

				Matrix.Multiply(ref transformMatrix, ref rotMat, out transformMatrix);
			}
			Matrix translationMatrix = Matrix.CreateTranslation(seekPoint.position);
			Matrix.Multiply(ref transformMatrix, ref translationMatrix, out transformMatrix);

			var points = OpenList<SplinePoint>.Create(owner, surfaceTemplate.Points.Count, true);
			for (int i = 0; i < surfaceTemplate.Points.Count; i++)
				points.Add(surfaceTemplate.Points[i].Transform(owner, ref transformMatrix));
			// Bones and weights are read from the rig as it stands now, so bones SeekNext set for
			// this point are included.
			var curveData = surfaceTemplate.With(points, surfaceTemplate.Curve.With(Bones: instance.rig.CurrentBones, BoneWeights: instance.rig.CurrentBoneWeights), uvRanges: seekPoint.UVRanges);
			curveData.Visualise(v, Color.LightGreen);
			#endregion
			#region Physics Radius
			// Tracks on the instance the largest distance from any surface point to its own
			// surface's center, with the two points that gave it.
			var curveDataCenter = curveData.GetCenter();
			foreach (SplinePoint point in curveData.Points) {
				var distSq = Vector3.DistanceSquared(point.Position, curveDataCenter);
				if (distSq > instance.physicsLateralRadiusSquared) {
					instance.physicsLateralRadiusSquared = distSq;
					instance.physicsLateralRadiusP1 = point.Position;
					instance.physicsLateralRadiusP2 = curveDataCenter;
				}
			}
			#endregion

			instance.AddSurface(curveData);
		}

		public Vector3 PositionCommand(SplinePoint posPoint) => ActualPositionCurve.command.Process(posPoint.Position, false);

		public ModValue GetMod(string lineName) {
			lineName = lineName.ToLower();
			// The lookup is the first mod whose line equals the lowercased name. It gives null
			// when there are no mods, no match or no curve.
			var mod = Mods?.FirstOrDefault(m => m.line == lineName);
			if (mod == null) return null;
			var modCurve = mod.GetModCurve(this);
			if (modCurve == null) return null;
			var modValue = modCurve.SamplePosition(ModIteratePercent.Value);
			return new ModValue(modValue, mod.markerName);
		}

		/// <summary>
		/// For example, with no override, 0.5 radians and a multiplier of 2, the result is 1.0. It
		/// needs options to be set.
		/// </summary>
		public float GetRadianAngle(float originalRadiansValue) => (overrideCurveRadians ?? originalRadiansValue) * options.lowPolyRadianMultiplierValue;

		private void AddToVis(CurveSection section) {
			if (pathVisualisers.Count == 0)
				for (int i = 0; i < 3; i++)
					pathVisualisers.Add(new List<VertexPositionColor>());

			var scaleCommand = ActualScaleCurve?.command ?? ActualPositionCurve.command;
			// Arrows continue from the last vertex already in each list, so successive sections
			// join up.
			AddToVis(section.posCurve, pathVisualisers[0], (p, i) => ActualPositionCurve.command.Process(p, false));
			// Each scale point is drawn offset from the position point at the same index, which
			// relies on the lists being aligned.
			AddToVis(section.scaleCurve, pathVisualisers[1], (p, i) => {
				var posPoint = section.posCurve[i];
				var posProcessed = PositionCurve.command.Process(posPoint.Position, false);
				var scaleProcessed = scaleCommand.Process(p, true);
				return posProcessed + scaleProcessed;
			});
		}
		private void AddToVis(List<SplinePoint> curve, List<VertexPositionColor> mut_list, Func<Vector3, int, Vector3> pointMod) {
			if (curve == null || curve.Count == 0) return;
			var prevSeekPosition = mut_list.Count > 0 ? mut_list.Last() : (VertexPositionColor?)null;
			for (int i = 0; i < curve.Count; i++) {
				// User points are light green, fill points gold and all others pink.
				var pointVis = new VertexPositionColor(pointMod(curve[i].Position, i), curve[i].IsUserPoint ? Color.LightGreen : curve[i].IsFillPoint ? Color.Gold : Color.Pink);
				if (prevSeekPosition != null)
					LineArrowVis.CreateLineArrow(ref mut_list, prevSeekPosition.Value.Position, pointVis.Position, pointVis.Color);
				prevSeekPosition = pointVis;
			}
		}
	}
}
