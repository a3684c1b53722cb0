/*
 * Defines a material with colour and specular settings, and a pooled polygon face made of an
 * ordered list of loops, each holding one vertex and one edge. The face reads its vertices, centre
 * and normal from those loops. It finds adjacent faces through each edge's radial loop list. It
 * splits itself into triangles whose winding depends on IsNotFlipped. ApplyFlip rewires the loop
 * edges and reverses the list, so the stored order matches the flip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SandboxLib;
using SandboxLib.Utils;
using CodeModel._2_0;
using Ode.Model;
using SandboxLib.MathSpace;
using SandboxLib.Cache;
using Microsoft.Xna.Framework;
using CodeModel.Blockly.Models;

namespace Ode.Model
{
	[Serializable]
	public class BMaterial
	{
		public readonly object Id;
		public readonly string Name;
		public Microsoft.Xna.Framework.Color DiffuseTint = Microsoft.Xna.Framework.Color.White;

		public Microsoft.Xna.Framework.Color Specular = Microsoft.Xna.Framework.Color.Black;
		public float SpecularIntensity = 1;
		public Microsoft.Xna.Framework.Color Emissive = Microsoft.Xna.Framework.Color.Black;

		public BMaterial()
		{ }

		public BMaterial(object id, string name)
		{
			this.Id = id;
			this.Name = name;
		}

		public override string ToString()
		{
			return Name + ": " + base.ToString();
		}
	}
}


namespace CodeModel.Blockly.Models
{
	public class BFace : IGCFreeMember
	{
		public List<BLoop> Loops;
		public Ode.Model.BMaterial Material;
		public bool IsNotFlipped = true;

		private BFace()
		{
			Loops = new List<BLoop>(4);
		}

		public void AddLoop(BLoop loop)
		{
			Loops.Add(loop);
			// Sets the back-reference that lets a loop find its face.
			loop.ParentFace = this;
		}

		public List<VertexPoint> GetVertices()
		{
			var verts = new List<VertexPoint>(Loops.Count);
			GetVertices(verts);
			return verts;
		}

		public void GetVertices(List<VertexPoint> mut_verts)
		{
			for(int i = 0; i < Loops.Count; i++)
			{
				mut_verts.Add(Loops[i].Vertex);
			}
		}

		/// <summary>
		/// Every vertex in loop has 2 edges, and one of them's loops
		/// will be part of a neighbouring face. Return that neighbouring
		/// face, which can also be compacted down to a vertex
		/// </summary>
		public IEnumerable<NeighbourFace> NeighbourFaces()
		{
			foreach(var loop in Loops)
			{
				// Any other loop on the same edge counts as a neighbour. A boundary edge yields
				// none, and an edge shared by three faces yields two for this loop.
				foreach(var neighbourLoop in loop.Edge.RadialCycleLoops)
				{
					if(neighbourLoop != loop)
					{
						yield return new NeighbourFace(neighbourLoop.ParentFace, loop.Edge);
					}
				}
			}
		}

		public IVector3 GetCenter()
		{
			// An empty face returns a default WorldVec3 instead of dividing by zero.
			if(Loops.Count == 0)
			{
				return default(WorldVec3);
			}
			// Sums every loop position and divides by the count, e.g. (0,0,0), (2,0,0) and (2,2,0)
			// give (4/3,2/3,0).
			var point = Loops[0].Vertex.Position.Zero;
			int numPoints = 0;
			foreach(var loop in Loops)
			{
				point.Add(loop.Vertex.Position);
				numPoints++;
			}
			point.DivBy(numPoints);
			return point;
		}

		public List<VertexPoint[]> GetTriangles()
		{
			if(Loops.Count < 3)
			{
				return new List<VertexPoint[]>();
			}
			if(Loops.Count == 3)
			{
				var t = new List<VertexPoint[]>();
				// A flipped face swaps the second and third corners, so loops a, b, c give a, c,
				// b.
				t.Add(new[] { Loops[0].Vertex, Loops[IsNotFlipped ? 1 : 2].Vertex, Loops[IsNotFlipped ? 2 : 1].Vertex });
				return t;
			}
			if(Loops.Count == 4)
			{
				var t = new List<VertexPoint[]>();
				t.Add(new[] { Loops[0].Vertex, Loops[IsNotFlipped ? 1 : 2].Vertex, Loops[IsNotFlipped ? 2 : 1].Vertex });
				// Quads split on the diagonal between loops 0 and 2. Unflipped they give (0,1,2)
				// and (2,3,0); flipped they give (0,2,1) and (2,0,3).
				t.Add(new[] { Loops[2].Vertex, Loops[IsNotFlipped ? 3 : 0].Vertex, Loops[IsNotFlipped ? 0 : 3].Vertex });
				return t;
			}
			// Five or more loops use ear clipping, which returns flat loop indices, three per
			// triangle. A null result gives an empty list.
			var triangles = EarClippingTriangulator.Triangulate(Loops);

			if(triangles == null)
			{
				return new List<VertexPoint[]>();
			}

			var tris = new List<VertexPoint[]>(triangles.Count / 3);
			for(int i = 0; i < triangles.Count; i += 3)
			{
				var tri = new VertexPoint[] {
					Loops[triangles[i]].Vertex,
					Loops[triangles[i + (IsNotFlipped ? 1 : 2)]].Vertex,
					Loops[triangles[i + (IsNotFlipped ? 2 : 1)]].Vertex,
				};
				tris.Add(tri);
			}

			return tris;
		}

		/// <summary>
		/// Gives the same triangulation as GetTriangles but as loop indices, and returns null
		/// rather than an empty result.
		/// </summary>
		public int[] GetTriangleIndicies()
		{
			if(Loops.Count < 3)
			{
				return null;
			}
			if(Loops.Count == 3)
			{
				return new int[] {
					0,
					IsNotFlipped ? 1 : 2,
					IsNotFlipped ? 2 : 1
				};
			}
			if(Loops.Count == 4)
			{
				return new int[]
				{
					0,
					IsNotFlipped ? 1 : 2,
					IsNotFlipped ? 2 : 1,
					2,
					IsNotFlipped ? 3 : 0,
					IsNotFlipped ? 0 : 3,
				};
			}
			var triangles = EarClippingTriangulator.Triangulate(Loops);

			if(triangles == null)
			{
				return null;
			}

			var tris = new int[triangles.Count];
			for(int i = 0; i < triangles.Count; i += 3)
			{
				tris[i] = triangles[i];
				tris[i + 1] = triangles[i + (IsNotFlipped ? 1 : 2)];
				tris[i + 2] = triangles[i + (IsNotFlipped ? 2 : 1)];
			}
			return tris;
		}

		public ODEModelInstance VisHelperToModel(IGCFreeOwner owner, object updDrawLock)
		{
			using(var tmpOwner = new GCFreeOwner())
			{
				// The scratch mesh belongs to tmpOwner, which is disposed only after ToModel has
				// built the model under the caller's owner.
				BMesh tmpbm = BMesh.Create(tmpOwner, "", null, 50);
				var triangles = GetTriangles();
				for(int i = 0; i < triangles.Count; i++)
				{
					tmpbm.AddFace(triangles[i].ToList(), new Ode.Model.BMaterial(this, ""));
				}
				return tmpbm.ToModel(owner, updDrawLock, false, false, true);
			}
		}

		public Vector3 CalculateNormal()
		{
			// Only the first three loops are used. A NaN normal from degenerate corners falls back
			// to ODEBone.RotationReferenceDir.
			var normal = Vector3Ext.GetNormal(Loops[0].Vertex.Position.Value, Loops[1].Vertex.Position.Value, Loops[2].Vertex.Position.Value);
			if(normal.IsNaN())
			{
				return ODEBone.RotationReferenceDir;
			}
			return normal;
		}

		public void ApplyFlip()
		{
			if(IsNotFlipped)
				return;
			// Each loop takes the edge of the loop before it, with loop 0 taking the last loop's
			// edge, and then the list is reversed. For example, A, B, C with edges e0, e1, e2 end
			// as C:e1, B:e0, A:e2.
			var next = Loops.Last().Edge;
			for(int i = 0; i < Loops.Count; i++)
			{
				var edge = Loops[i].Edge;
				Loops[i].ReplaceEdge(next);
				next = edge;
			}
			this.Loops.Reverse();
			IsNotFlipped = true;
		}

		public IGCFreeOwner Owner { get; set; }
		public static BFace Create(IGCFreeOwner owner)
		{
			var mem = BFace.Pool.Get(owner);
			if(mem == null)
			{
				mem = new BFace();
				owner.AddMember(mem);
			}
			return mem;
		}

		public void Clear()
		{
			Loops.Clear();
			Material = null;
			IsNotFlipped = true;
		}

		public void Free()
		{
			BFace.Pool.Free(this);
		}
		private static GCFreeMemberPool<BFace> Pool = new GCFreeMemberPool<BFace>(100000);
	}
	public struct NeighbourFace
	{
		public readonly BFace Face;
		public readonly BEdge Edge;

		public NeighbourFace(BFace face, BEdge edge)
		{
			this.Face = face;
			this.Edge = edge;
		}
	}
}
