/*
 * Provides helper types for the loop-based mesh. A seam keeps an immutable list of loops, each
 * with a singularity flag. A comparer treats edges as equal whatever the order of their endpoints.
 * A pooled buffer pairs a mesh with a path builder sized from the mesh's counts. A reference
 * counter is updated atomically with compare-and-swap.
 */
using System;
using System.Collections.Generic;
using CodeModel._2_0;
using SandboxLib.Cache;
using SandboxLib.Utils;

namespace CodeModel.Blockly.Models
{

	public class UVSeam
	{
		public readonly string Id;
		public System.Collections.Immutable.ImmutableArray<UVSeamPointInfo> Loops;
		public bool Handled;

		public UVSeam(string id, System.Collections.Generic.IEnumerable<UVSeamPointInfo> loops)
		{
			Id = id;
			Loops = System.Collections.Immutable.ImmutableArray.ToImmutableArray(loops);
		}
	}

	public struct UVSeamPointInfo
	{
		public readonly BLoop edgeLoop;
		public readonly bool isSingularity;

		public UVSeamPointInfo(BLoop edgeLoop, bool isSingularity)
		{
			this.edgeLoop = edgeLoop;
			this.isSingularity = isSingularity;
		}
	}

	public class SymmetricEdgeComparer : IEqualityComparer<BEdge>
	{
		public static SymmetricEdgeComparer Instance = new SymmetricEdgeComparer();
		public BEdge lastMatchLHS = null;
		public BEdge lastMatchRHS = null;

		public bool Equals(BEdge x, BEdge y)
		{
			// Edges match when they join the same two vertices in either order. Each match records
			// both operands in lastMatchLHS/RHS, which are shared through the static Instance.
			if(x.Vertex1 == y.Vertex1 && x.Vertex2 == y.Vertex2 ||
				x.Vertex1 == y.Vertex2 && x.Vertex2 == y.Vertex1)
			{
				lastMatchLHS = x;
				lastMatchRHS = y;
				return true;
			}
			return false;
		}

		public int GetHashCode(BEdge obj)
		{
			int vId1HashCode = obj.Vertex1.GetHashCode();
			int vId2HashCode = obj.Vertex2.GetHashCode();
			// Adding the two hashes gives the same value for either endpoint order, as Equals
			// requires.
			int hashCode = vId1HashCode + vId2HashCode;
			return hashCode;
		}
	}

	public class BMeshBuffer : IGCFreeMember
	{
		public BMesh bMesh;
		public _2_0.PathBuilder Builder;
		public List<int> faceBMeshFaceIndicies = null;

		private BMeshBuffer()
		{
		}

		public IGCFreeOwner Owner { get; set; }
		public static BMeshBuffer Create(IGCFreeOwner owner, BMesh bMesh, bool populateFaceIndicies)
		{
			var mem = BMeshBuffer.Pool.Get(owner);
			if(mem == null)
			{
				mem = new BMeshBuffer();
				owner.AddMember(mem);
			}

			mem.bMesh = bMesh;
			// The builder capacities come from the mesh, e.g. 8 vertices and 6 faces give 8 and
			// 36.
			mem.Builder = CodeModel._2_0.PathBuilder.Create(owner, bMesh.Vertices.Count, bMesh.Faces.Count * 6);
			mem.Builder.ApplyPointInverseSkinTransformsOnCreateMesh = true;
			mem.faceBMeshFaceIndicies = populateFaceIndicies ? bMesh.Faces.Count.GetList<int>() : null;

			return mem;
		}

		public void Clear()
		{
			bMesh = null;
			Builder = null;
			faceBMeshFaceIndicies = null;
		}

		public void Free()
		{
			// The index list exists only when Create was asked to populate it, so it is released
			// only when non-null, before the buffer returns to the pool.
			if(faceBMeshFaceIndicies != null)
			{
				faceBMeshFaceIndicies.Free();
			}
			BMeshBuffer.Pool.Free(this);
		}

		private static GCFreeMemberPool<BMeshBuffer> Pool = new GCFreeMemberPool<BMeshBuffer>(1000);
	}

	public class RefCounted : BaseId
	{
		public int References;

		public void IncrRefs()
		{
			int initialValue;
			// The loop rereads References and retries until CompareExchange finds it unchanged,
			// which makes the increment atomic.
			do
			{
				initialValue = References;
			}
			while(System.Threading.Interlocked.CompareExchange(ref References, initialValue + 1, initialValue) != initialValue);
		}

		public void DecrRefs()
		{
			// Decrementing a count that is already zero or below throws InvalidOperationException.
			if(References <= 0)
			{
				throw new InvalidOperationException();
			}
			int initialValue;
			do
			{
				initialValue = References;
			}
			while(System.Threading.Interlocked.CompareExchange(ref References, initialValue - 1, initialValue) != initialValue);
		}
	}
}
