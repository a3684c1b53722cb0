using System;
using System.Linq;
using SandboxLib.Cache;
using CodeModel._2_0;
using CodeModel.Blockly.Models;

namespace CodeModel.Blockly.Models
{
	/// <summary>
	/// One corner of a face: the vertex and the edge leaving it, and a member of that edge's radial
	/// list.
	/// </summary>
	public class BLoop : IGCFreeMember
	{
		public BFace ParentFace;
		public BEdge Edge;
		public VertexPoint Vertex;

		private BLoop()
		{ }

		/// <summary>
		/// Wraps around, so the first loop's previous is the last; IndexOf makes this linear in the
		/// face's corner count.
		/// </summary>
		public BLoop LLPrev()
		{
			var index = this.ParentFace.Loops.IndexOf(this);
			return this.ParentFace.Loops[index > 0 ? index - 1 : this.ParentFace.Loops.Count - 1];
		}

		public BLoop LLNext()
		{
			var index = this.ParentFace.Loops.IndexOf(this);
			return this.ParentFace.Loops[index < this.ParentFace.Loops.Count - 1 ? index + 1 : 0];
		}

		public void ReplaceEdge(BEdge newEdge)
		{
			// Keeps both edges' radial lists consistent; the old edge must be detached before Edge
			// is overwritten.
			this.Edge.RemoveRadialCycleLoop(this);
			this.Edge = newEdge;
			newEdge.AddRadialCycleLoop(this);
		}

		public void ReplaceEdge(BEdge newEdge, VertexPoint newEdgeVertex, bool fixNeighbourLoops, VertexPoint newEdgeNextVertex, BMesh bMesh)
		{
			//reassign the loop edge from this to the new one
			this.ReplaceEdge(newEdge);
			//also assign the new edge vertex
			this.Vertex = newEdgeVertex;

			if(fixNeighbourLoops)
			{
				BLoop prev = this.LLPrev();
				BLoop next = this.LLNext();

				// Skipped when the face has a single loop, where prev and next are the loop
				// itself.
				if(prev != null && prev != this)//prev goes to edge to here, so make it also go to new edge now
				{
					var prevEdge = bMesh.GetOrAddEdge(prev.Vertex, newEdgeVertex);
					// Passing false stops the neighbour from fixing its own neighbours, so the
					// repair goes only one step.
					prev.ReplaceEdge(prevEdge, prev.Vertex, false, null, null);
				}
				if(next != null && next != this)//next goes from here, so make it go from new edge now
				{
					var nextEdge = bMesh.GetOrAddEdge(newEdgeNextVertex, next.LLNext().Vertex);
					next.ReplaceEdge(nextEdge, newEdgeNextVertex, false, null, null);
				}
			}
		}

		public IGCFreeOwner Owner { get; set; }
		public static BLoop Create(IGCFreeOwner owner, VertexPoint vertex, BEdge edge)
		{
			var mem = BLoop.Pool.Get(owner);
			if(mem == null)
			{
				mem = new BLoop();
				owner.AddMember(mem);
			}
			mem.Vertex = vertex;
			mem.Edge = edge;
			// The new loop joins the edge's radial list at once, but ParentFace stays null until
			// BFace.AddLoop is called.
			edge.AddRadialCycleLoop(mem);
			return mem;
		}

		public void Clear()
		{
			ParentFace = null;
			Edge = null;
			Vertex = null;
		}

		public void Free()
		{
			BLoop.Pool.Free(this);
		}
		private static GCFreeMemberPool<BLoop> Pool = new GCFreeMemberPool<BLoop>(300000);
	}
}
