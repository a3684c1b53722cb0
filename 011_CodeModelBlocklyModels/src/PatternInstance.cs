/*
 * Collects the output of one pattern run: an ordered list of surface groups, the physics bodies
 * and a rig built from the pattern's block. AddSurface always writes into the most recently added
 * group, so a group must be added before any surface. The groups are later measured for their
 * center and bounds, turned into adjacency and B-Rep meshes, or used to create BEPU physics
 * entities.
 */
using BEPUphysics.Entities;
using CodeModel.Blockly.Models.Compose;
using CodeModel.Blockly.Models.Physics;
using Microsoft.Xna.Framework;
using SandboxLib;
using SandboxLib.MathSpace;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CodeModel.Blockly.Models
{
	public class PatternInstance
	{
		public readonly PatternProcess pattern;
		public readonly List<SurfaceGroup> SurfaceGroups;
		public readonly List<PhysicsBodyInfo> PhysicsBodies;
		public readonly ModelRig rig;

		public float physicsLateralRadiusSquared;
		public Vector3 physicsLateralRadiusP1;
		public Vector3 physicsLateralRadiusP2;

		public Vector3 firstFaceDir;

		public PatternInstance(PatternProcess pattern)
		{
			this.pattern = pattern;

			SurfaceGroups = new List<SurfaceGroup>();
			PhysicsBodies = new List<PhysicsBodyInfo>();
			rig = new ModelRig(pattern.Block);
		}

		/// <summary>
		/// The last group in the list; it throws when no group has been added.
		/// </summary>
		public SurfaceGroup CurrentGroup { get { return SurfaceGroups[SurfaceGroups.Count - 1]; } }

		public void AddExtrudeSurfacesGroup(bool reuse = true)
		{
			// A new group is added only when there is none, reuse is off, or the last group is not
			// an extrude group; otherwise the last one stays current.
			if (SurfaceGroups.Count == 0 || !reuse || !(SurfaceGroups.Last() is ExtrudeSurfacesGroup))
			{
				SurfaceGroups.Add(new ExtrudeSurfacesGroup());
			}
		}

		public void AddSurface(RouteCurveData route)
		{
			CurrentGroup.Surfaces.Add(route);
		}

		public Vector3 CalculateWorldCenterOffset()
		{
			return CalculateCenter();
		}

		/// <summary>
		/// Averages the group centers, weighting each group equally whatever its number of
		/// surfaces; with no groups the zero total is divided by zero, giving NaN.
		/// </summary>
		public Vector3 CalculateCenter()
		{
			Vector3 total = Vector3.Zero;
			foreach (var g in SurfaceGroups)
			{
				total += g.CalculateCenter();
			}
			total /= SurfaceGroups.Count;
			return total;
		}

		/// <summary>
		/// Adds into the caller's running total and count, which lets the caller average across
		/// several instances.
		/// </summary>
		public void CalculateCenter(ref Vector3 total, ref int count)
		{
			foreach (var g in SurfaceGroups)
			{
				g.CalculateCenter(ref total, ref count);
			}
		}
		public BoundingBox GetAABB()
		{
			// The box starts inverted, so the first point sets both corners; with no points it
			// stays inverted.
			var r = new BoundingBox()
			{
				Min = new Vector3(float.MaxValue),
				Max = new Vector3(float.MinValue)
			};

			foreach (var g in SurfaceGroups)
			{
				foreach (var s in g.Surfaces)
				{
					foreach (var p in s.Points)
					{
						r.Min = Vector3.Min(r.Min, p.Position);
						r.Max = Vector3.Max(r.Max, p.Position);
					}
				}
			}

			return r;
		}
		public AdjRootMesh ToAdjacencyModel(PatternLayer layer)
		{
			// Returns null with no groups; otherwise every group in turn fills the same result and
			// shares one previous-segments list.
			if (SurfaceGroups.Count == 0) return null;
			AdjRootMesh result = new AdjRootMesh(this);
			List<AdjMeshSegment> previous = new List<AdjMeshSegment>();
			foreach (var sg in SurfaceGroups)
			{
				sg.PopulateAdjacencyModel(layer, result, pattern, previous, layer);
			}
			return result;
		}
		/// <summary>
		/// Usual non-.NET World Format (Boundary - Representation - B-Rep - B-Model)
		/// </summary>
		public BMesh ToBModel(PatternLayer layer)
		{
			var adjModel = ToAdjacencyModel(layer);
			if (adjModel == null) return null;
			return adjModel.ToBModel(layer, null);
		}

		#region physics
		public List<Entity> CreateBEPUPhysicsBodies()
		{
			var result = new List<Entity>();
			foreach (var pb in PhysicsBodies)
			{
				// Bodies whose CreateBEPURigidBody returns null are left out.
				var entity = pb.CreateBEPURigidBody();
				if (entity != null)
				{
					result.Add(entity);
				}
			}
			return result;
		}
		public void RefreshPhysicsLateralRadiusSquared(SRTMatrix transform)
		{
			// The squared distance between the two reference points is recomputed after applying
			// the given transform.
			var v1 = Vector3.Transform(physicsLateralRadiusP1, transform.TransformMat);
			var v2 = Vector3.Transform(physicsLateralRadiusP2, transform.TransformMat);
			physicsLateralRadiusSquared = Vector3.DistanceSquared(v1, v2);
		}
		public float GetPhysicsLateralRadius()
		{
			// Falls back to 1 when the squared radius is zero.
			return physicsLateralRadiusSquared != 0 ? (float)Math.Sqrt(physicsLateralRadiusSquared) : 1;
		}
		#endregion

	}
}
