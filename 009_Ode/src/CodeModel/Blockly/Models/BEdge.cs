/*
 * Stores a mesh edge as two endpoint vertices, plus a list of the loops attached to it so that
 * faces sharing the edge can reach each other. Edges come from a static pool. Create reuses a
 * pooled edge, or builds one and registers it with the owner, then sets both endpoints.
 */
using System.Collections.Generic;
using SandboxLib.Cache;
using CodeModel._2_0;
using CodeModel.Blockly.Models;

namespace CodeModel.Blockly.Models
{
	public class BEdge : IGCFreeMember
	{
		public VertexPoint Vertex1, Vertex2;
		public List<BLoop> RadialCycleLoops;

		private BEdge()
		{
			RadialCycleLoops = new List<BLoop>(2);
		}

		public void AddRadialCycleLoop(BLoop loop)
		{
			this.RadialCycleLoops.Add(loop);
		}

		public void RemoveRadialCycleLoop(BLoop loop)
		{
			this.RadialCycleLoops.Remove(loop);
		}

		/// <summary>
		/// Returns null when notVertex is neither endpoint. If both endpoints are notVertex,
		/// Vertex2 is returned.
		/// </summary>
		public VertexPoint OtherVertex(VertexPoint notVertex)
		{
			return this.Vertex1 == notVertex ? this.Vertex2 :
				this.Vertex2 == notVertex ? this.Vertex1 : null;
		}

		public override string ToString()
		{
			return $"BEdge: P1 {this.Vertex1}, P2 {this.Vertex2}";
		}

		public IGCFreeOwner Owner { get; set; }
		public static BEdge Create(IGCFreeOwner owner, VertexPoint v1, VertexPoint v2)
		{
			var mem = BEdge.Pool.Get(owner);
			if(mem == null)
			{
				mem = new BEdge();
				owner.AddMember(mem);
			}
			mem.Vertex1 = v1;
			mem.Vertex2 = v2;
			return mem;
		}

		public void Clear()
		{
			Vertex1 = null;
			Vertex2 = null;
			RadialCycleLoops.Clear();
		}

		public void Free()
		{
			BEdge.Pool.Free(this);
		}
		private static GCFreeMemberPool<BEdge> Pool = new GCFreeMemberPool<BEdge>(300000);
	}
}
