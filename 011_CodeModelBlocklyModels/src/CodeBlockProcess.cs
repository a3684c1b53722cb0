/*
 * Defines the steps of a pattern process, each run in turn against one shared PatternRunContext:
 * setting the position, scale or rotation curve, setting the active cross-section surface,
 * iterating along the curves to emit surfaces, queuing child patterns, and attaching physics
 * bodies. PatternProcess.Run builds a fresh PatternInstance and context, seeds them with any
 * replacement curves, mods and start position, then runs the items in list order. It skips physics
 * items when physics is off. Order matters because iterator items read whatever curves, active
 * surface and queued child processes earlier items stored on the context.
 */
using CodeModel.Blockly.Models.Splines;
using Microsoft.Xna.Framework;
using SandboxLib;
using SandboxLib.MathSpace;
using SandboxLib.Utils;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace CodeModel.Blockly.Models
{
	public abstract class PatternBaseProcessItem
	{
		/// <summary>
		/// Items with this set are skipped by PatternProcess.Run when runPhysicsBlocks is false; in
		/// this code only AddPhysicsBodyItem sets it.
		/// </summary>
		public bool IsPhysics;

		public abstract void Run(PatternRunContext context);
	}
	public class SetCurveProcessItem : PatternBaseProcessItem
	{
		public readonly BlocklyBlock block;
		public readonly string option;
		public readonly IHasCurve curve;
		public readonly XYZCommand command;

		public SetCurveProcessItem(BlocklyBlock block, string option, IHasCurve curve, XYZCommand command)
		{
			this.block = block;
			this.curve = curve;
			this.command = command;
			this.option = option;
		}

		/// <summary>
		/// Returns null when no curve source was given; otherwise the source resolves its curve
		/// against the current context.
		/// </summary>
		public RouteCurve GetCurve(PatternRunContext context)
		{
			return curve?.GetCurve(context);
		}
		public List<SplinePoint> GetPoints(PatternRunContext context, ModValue mod, string startMarker = null, string endMarker = null)
		{
			var curve = GetCurve(context);
			if (curve == null) return null;
			// The curve's radian change goes through context.GetRadianAngle before points are
			// sampled on the context's layer, optionally between a start and an end marker.
			return curve?.GetPoints(context.layer, mod, context.GetRadianAngle(curve.RadiansChange), false, startMarker, endMarker);
		}
		public override void Run(PatternRunContext context)
		{
			SetCurve(context, option, this);
		}
		/// <summary>
		/// Option must be exactly lowercase "position", "scale" or "rotation" because it is not
		/// lowercased here, unlike AddProcessProcessItem.SetCurve; any other value throws
		/// NotImplementedException. Each case clears the matching full-seek cache so the context
		/// rebuilds it for the new curve.
		/// </summary>
		public static void SetCurve(PatternRunContext context, string option, SetCurveProcessItem item)
		{
			switch (option)
			{
				case "position":
					context.PositionCurve = item;
					context.fullSeekPositionCurve = null;

					// Records the last position reached on the outgoing position curve before the
					// new curve replaces it.
					context.prevPosCurve_LastPosUsed = context.currentPosCurve_LastPosUsed;
					break;
				case "scale":
					context.ScaleCurve = item;
					context.fullSeekScaleCurve = null;

					break;
				case "rotation":
					context.RotationCurve = item;
					context.fullSeekRotationCurve = null;

					break;
				default:
					throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Sums the unit directions between consecutive spline points, skipping zero or NaN steps
		/// such as repeated points, then normalizes the sum. Returns null with no curve or when the
		/// sum cannot be normalized, as with fewer than two distinct points. Example: points
		/// (0,0,0), (1,0,0), (1,0,0), (1,1,0) give (1,0,0) + (0,1,0), normalized to about (0.707,
		/// 0.707, 0).
		/// </summary>
		public Vector3? GetFirstDir(PatternRunContext context)
		{
			var curve = GetCurve(context);
			if (curve == null) return null;
			var total = Vector3.Zero;
			for (int i = 1; i < curve.Spline.Points.Length; i++)
			{
				var dir = Vector3Ext.DirFromTo(curve.Spline.Points[i - 1].Position, curve.Spline.Points[i].Position);
				if (!dir.IsZeroOrNaN())
				{
					total += dir;
				}
			}
			var result = total.TryNormalize(out total);
			if (result) return total;
			return null;
		}
	}

	/// <summary>
	/// Sets the cross-section that later iterator items place at each seek point.
	/// </summary>
	public class SetExtrudeSurfaceProcessItem : PatternBaseProcessItem
	{
		readonly IHasCurve surface;
		public SetExtrudeSurfaceProcessItem(IHasCurve surface)
		{
			this.surface = surface;
		}
		public override void Run(PatternRunContext context)
		{
			var curve = surface.GetCurve(context);
			if (curve == null) return;
			if (context.ActiveSurface != null)
			{
				int firstCount = context.ActiveSurface.Curve.Spline.Points.Length;
				int nextCount = curve.Spline.Points.Length;
				// A point-count mismatch with the current surface is reported as a block error,
				// but the new surface is still set below.
				if (firstCount != nextCount)
				{
					BProject.Instance.DispatchError(new Blocks.BlockErrorItem(surface as BlocklyBlock, Blocks.BlockErrorType.Error,
						string.Format("Surfaces contain different number of points ({0} vs {1}", firstCount, nextCount),
					"All surfaces should have the same amount of points", BProject.UserSelection.ErrorTag));
				}
			}
			var data = curve.GetData(context.layer, context.GetRadianAngle(curve.RadiansChange));
			context.SetActiveSurface(data);
		}
	}
	/// <summary>
	/// Reads the points of a blend curve, split into sections, one at a time and turns each point's
	/// Y into a fraction of the Y span across all sections; callers change section with
	/// MoveNextSection.
	/// </summary>
	public class BlendCurveData
	{
		readonly List<List<SplinePoint>> sectionBlendCurves;
		readonly float minNum, maxNum, range;
		int currentSection;
		int posIndex;

		/// <summary>
		/// True only once every point of the last section has been read.
		/// </summary>
		public bool IsEnd { get { return currentSection == sectionBlendCurves.Count - 1 && posIndex >= sectionBlendCurves[currentSection].Count; } }
		bool IsValid { get { return currentSection < sectionBlendCurves.Count && posIndex < sectionBlendCurves[currentSection].Count; } }

		public BlendCurveData(List<List<SplinePoint>> sectionBlendCurves)
		{
			this.sectionBlendCurves = sectionBlendCurves;
			minNum = float.MaxValue;
			maxNum = float.MinValue;

			for (int i = 0; i < sectionBlendCurves.Count; i++)
			{
				for (int j = 0; j < sectionBlendCurves[i].Count; j++)
				{
					if (sectionBlendCurves[i][j].Position.Y < minNum) minNum = sectionBlendCurves[i][j].Position.Y;
					if (sectionBlendCurves[i][j].Position.Y > maxNum) maxNum = sectionBlendCurves[i][j].Position.Y;
				}
			}
			range = maxNum - minNum;
			// When every point has the same Y, range falls back to 1 to avoid dividing by zero, so
			// every percent comes out 0.
			if (range == 0) range = 1;
		}
		/// <summary>
		/// Returns the percent of the next point in the current section and advances. When the
		/// section is used up it keeps returning the last point of the last section, because
		/// sections change only through MoveNextSection. Example: Y values 2, 4 and 6 give min 2
		/// and range 4, so the percents are 0, 0.5 and 1.
		/// </summary>
		public float SeekNextPercent()
		{
			if (IsValid)
			{
				var result = ToPercent(sectionBlendCurves[currentSection][posIndex]);
				posIndex++;
				return result;
			}
			else
			{
				return ToPercent(sectionBlendCurves.Last().Last());
			}
		}

		private float ToPercent(SplinePoint point)
		{
			return (point.Position.Y - minNum) / range;
		}

		/// <summary>
		/// Jumps to the start of the next section even if the current one has unread points; it
		/// does nothing at the end.
		/// </summary>
		public void MoveNextSection()
		{
			if (IsEnd) return;

			currentSection++;
			posIndex = 0;
		}
	}
	/// <summary>
	/// Shared seek loop for extrude and standard iteration. At every seek point it opens a group,
	/// places the active surface, records the point's marker, and runs queued child patterns.
	/// </summary>
	public abstract class PatternBaseProcessIteratorItem : PatternBaseProcessItem
	{
		public readonly string endCommand;
		public readonly IHasPercentageCurve blendCurve;

		public PatternBaseProcessIteratorItem(string endCommand, IHasPercentageCurve blendCurve)
		{
			// An empty end command becomes ":end"; any other command is lowercased.
			this.endCommand = string.IsNullOrEmpty(endCommand) ? ":end" : endCommand.ToLower();
			this.blendCurve = blendCurve;
		}

		protected void Run(PatternRunContext context, bool isExtrude)
		{
			var layer = context.layer;


			// Commands starting with ":" are passed as null, so only other commands are handed on
			// as an end for curve seeking.
			context.SetupCurvesForSeekingWhereNeeded(endCommand.StartsWith(":") ? null : endCommand);

			PatternSeekPoint seekPoint = default;

			if (blendCurve != null)
			{
				// Set only when a blend curve exists; otherwise any blend data already on the
				// context is kept.
				context.CurrentBlendData = blendCurve.GetBlendCurveData(context);
			}

			while (context.SeekNext(out seekPoint))
			{
				float? blendPercent;
				// Without blend data, or once it has ended, blendPercent stays null and the
				// surface is placed unblended.
				if (context.CurrentBlendData != null && !context.CurrentBlendData.IsEnd)
				{
					blendPercent = context.CurrentBlendData.SeekNextPercent();
				}
				else
				{
					blendPercent = null;
				}

				context.AddGroup(isExtrude);
				if (context.ActiveSurface != null)
				{
					var activeSurface = context.ActiveSurface;
					// If the seek point's scale brings every surface point within 0.00001 squared
					// length of the origin, the surface collapses to one point flagged as a
					// singularity. That point gathers the markers and UV island starts of all the
					// original points.
					if (seekPoint.scale != null && !activeSurface.Points.Any(p=> (p.Position * seekPoint.scale.Value).LengthSquared() > 0.00001f))
					{
						var markers = OpenList<string>.Create(layer, activeSurface.Points.Count);
						ImmutableArray<string>.Builder builder = ImmutableArray.CreateBuilder<string>();

						foreach (var p in activeSurface.Points)
						{
							if (p.HasMarkers) markers.AddRange(p.MarkerName);
							if (p.IsUVStart) builder.AddRange(p.UVIslandStart);
						}

						var point = activeSurface.Points[0].With(layer, MarkerName: markers, UVIslandStart: builder.ToImmutable());
						point.Flags |= SplinePointFlags.IsSingularity;

						var openList = OpenList<SplinePoint>.Create(layer, 1);
						openList.Add(point);

						activeSurface = activeSurface.With(openList);
					}

					if (blendPercent != null && context.LastActiveSurface != null)
					{
						// The weight passed is 1 minus the percent; for example, a percent of 0.25
						// passes 0.75 when blending the last surface with this one.
						activeSurface = RouteCurveData.Blend(layer, context.LastActiveSurface, activeSurface, 1 - blendPercent.Value);
					}
					// The flag passed is true when the actual position curve's command does not
					// use a single channel.
					context.AddSurface(layer, activeSurface, seekPoint, isExtrude, !context.ActualPositionCurve.command.isUsingSingleChannel, context.options);
				}
				// Adds one entry per seek point, null when it is not a user point.
				context.instance.CurrentGroup.UserLineMarkers.Add(seekPoint.IsUserPoint ? new LineMarkerInfo(new ModelLocalVec3(seekPoint.position), seekPoint.markerNames) : null);
				if (context.AddedProcesses.Count > 0)
				{
					for (int i = 0; i < context.AddedProcesses.Count; i++)
					{
						var currentPatternInfo = context.AddedProcesses[i];
						// A child whose pattern block is already in the recursion hierarchy is
						// reported and skipped, which stops a pattern from nesting itself without
						// end.
						if (context.patternRecursionHeirarchy.Contains(currentPatternInfo.process.Block))
						{
							BProject.Instance.DispatchError(new Blocks.BlockErrorItem(context.instance.pattern.Block,
								Blocks.BlockErrorType.Error, "Recursion detected in patterns", string.Format("Remove '{0}'  or reference a different pattern", currentPatternInfo.process.Block.Name)));
							continue;
						}
						// Each queued child pattern runs at this seek point's position and
						// percent, and the layer it returns is added to the current layer.
						var newLayer = currentPatternInfo.Run(context, seekPoint.position, seekPoint.percent);
						context.layer.AddLayer(newLayer);


					}
				}

			}
		}
	}

	/// <summary>
	/// Counted in ExtrudeBlocksCount, and each run advances ExtrudeBlockIndex in
	/// PatternProcess.Run.
	/// </summary>
	public class ExtrudeIterateProcessItem : PatternBaseProcessIteratorItem
	{
		public ExtrudeIterateProcessItem(string endCommand, IHasPercentageCurve blendCurve) : base(endCommand, blendCurve)
		{
		}

		public override void Run(PatternRunContext context)
		{
			Run(context, true);
		}
	}
	public class StandardIterateProcessItem : PatternBaseProcessIteratorItem
	{
		public StandardIterateProcessItem(string endCommand) : base(endCommand, null)
		{
		}
		public override void Run(PatternRunContext context)
		{
			Run(context, false);
		}
	}
	/// <summary>
	/// Running this item only queues it on the context; the child pattern actually runs later, once
	/// per seek point of each iterator, through the second Run overload.
	/// </summary>
	public class AddProcessProcessItem : PatternBaseProcessItem
	{
		public readonly PatternProcess process;
		public readonly List<AddProcessModItem> mods;

		public SetCurveProcessItem PositionCurve;
		public SetCurveProcessItem ScaleCurve;
		public SetCurveProcessItem RotationCurve;

		public AddProcessProcessItem(PatternProcess process)
		{
			this.process = process;
			mods = new List<AddProcessModItem>();
		}
		/// <summary>
		/// Option is lowercased first, so "Position" is accepted here; unknown values throw
		/// NotImplementedException.
		/// </summary>
		public void SetCurve(string option, SetCurveProcessItem item)
		{
			switch (option.ToLower())
			{
				case "position":
					PositionCurve = item;
					break;
				case "scale":
					ScaleCurve = item;
					break;
				case "rotation":
					RotationCurve = item;
					break;
				default:
					throw new NotImplementedException();
			}
		}

		public override void Run(PatternRunContext context)
		{
			context.AddedProcesses.Add(this);
		}

		public Compose.PatternLayer Run(PatternRunContext context, Vector3 startPos, float iteratePercent)
		{
			// The child runs against the current layer's block with no layer to mutate. It gets
			// this item's mods and replacement curves, and inherits the parent's curve radian
			// override, physics flag, options and recursion hierarchy.
			return process.Run(context.layer.Block, null, startPos, mods, iteratePercent, PositionCurve, ScaleCurve, RotationCurve,
				context.overrideCurveRadians, context.runPhysics, context.options,context.patternRecursionHeirarchy);
		}
	}
	public class AddPhysicsBodyItem : PatternBaseProcessItem
	{
		public readonly string boneName;
		public readonly IPhysicsBody collisionMesh;

		public AddPhysicsBodyItem(string boneName, IPhysicsBody collisionMesh)
		{
			IsPhysics = true;
			this.boneName = boneName;
			this.collisionMesh = collisionMesh;
		}
		/// <summary>
		/// Looks up the named bone on the instance rig and has the collision mesh attach a physics
		/// body to it.
		/// </summary>
		public override void Run(PatternRunContext context)
		{
			var bone = context.instance.rig.GetBone(boneName);
			collisionMesh.AddPhysicsBody(bone, context);
		}
	}
	public class AddProcessModItem
	{
		public readonly string markerName;
		public readonly IHasCurve modCurve;
		public readonly string line;

		public AddProcessModItem(string line, string markerName, string markerOption, IHasCurve modCurve)
		{
			// The line text is stored lowercased.
			this.line = line.ToLower();
			this.markerName = markerName;
			this.modCurve = modCurve;
		}

		public RouteCurve GetModCurve(PatternRunContext context)
		{
			return modCurve.GetCurve(context);
		}
	}

	/// <summary>
	/// Pairs a sample point with a marker name and is passed to GetPoints when sampling a curve.
	/// </summary>
	public class ModValue
	{
		public readonly Vector3 samplePoint;
		public readonly string markerName;

		public ModValue(Vector3 samplePoint, string markerName)
		{
			this.samplePoint = samplePoint;
			this.markerName = markerName;
		}
	}

	public class PatternProcess
	{
		public readonly string Name;
		public readonly PatternExtrudeProcessVarBlock Block;
		public readonly List<PatternBaseProcessItem> Items;

		public PatternProcess(PatternExtrudeProcessVarBlock block, string name)
		{
			Name = name;
			Block = block;
			Items = new List<PatternBaseProcessItem>();
		}

		public Compose.PatternLayer Run(ComposeLayerBlock layerBlock = null, Compose.PatternLayer mutLayer = null,
			Vector3? startPos = null, List<AddProcessModItem> mods = null, float? modIteratePercent = null,
			SetCurveProcessItem PositionCurve = null, SetCurveProcessItem ScaleCurve = null, SetCurveProcessItem RotationCurve = null,
			float? overrideCurveRadians = null, bool runPhysicsBlocks = true, ComposeOptions options = null, ImmutableHashSet<BlocklyBlock> prevPatternRecursionHeirarchy = null)
		{
			// Each run builds a new instance and context, so no state carries over between runs
			// except what is passed in.
			var instance = new PatternInstance(this);
			var context = new PatternRunContext(instance, layerBlock, mutLayer, prevPatternRecursionHeirarchy);
			context.Mods = mods;
			context.ModIteratePercent = modIteratePercent;
			context.ReplacementPositionCurve = PositionCurve;
			context.ReplacementScaleCurve = ScaleCurve;
			context.ReplacementRotationCurve = RotationCurve;
			context.overrideCurveRadians = overrideCurveRadians;
			context.options = options ?? new ComposeOptions();
			context.runPhysics = runPhysicsBlocks;

			// A given start position seeds both the previous and the current last-used position.
			if (startPos != null) context.prevPosCurve_LastPosUsed = context.currentPosCurve_LastPosUsed = startPos.Value;

			// The count is taken before any item runs, so iterator items can compare it with
			// ExtrudeBlockIndex, which rises after each extrude item.
			context.ExtrudeBlocksCount = Items.OfType<ExtrudeIterateProcessItem>().Count();
			for (int i = 0; i < Items.Count; i++)
			{
				if (!runPhysicsBlocks && Items[i].IsPhysics) continue;
				Items[i].Run(context);
				if (Items[i] is ExtrudeIterateProcessItem)
				{
					context.ExtrudeBlockIndex++;
				}

			}
			return context.layer;
		}
	}
}
