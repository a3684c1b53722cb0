using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Ode.Model;
using SandboxLib.Cache;
using SandboxLib.Foundations;
using SandboxLib.Utils;

namespace CodeModel._2_0
{
    /// <summary>
    /// Builds an indexed triangle mesh from vertex points: each point is added once and triangles
    /// refer to it by index. Pooled through its owner.
    /// </summary>
    public class PathBuilder : IGCFreeMember
    {
        public IGCFreeOwner Owner { get; set; }

        public List<VertexPoint> Vertices { get; private set; }

        public OpenList<ushort> Indicies { get; set; }

        /// <summary>
        /// Each added point's index in Vertices.
        /// </summary>
        public Dictionary<VertexPoint, ushort> VertexIndices { get; private set; }

        public BoundingBox? AABB { get; private set; }

        /// <summary>
        /// Whether ToMesh moves the points back by their inverse skin transform (into the bind
        /// pose), when its call does not say.
        /// </summary>
        public bool ApplyPointInverseSkinTransformsOnCreateMesh { get; set; }

        private PathBuilder()
        {
        }

        public static PathBuilder Create(IGCFreeOwner owner, int vertexCapacity, int indexCapacity)
        {
            var builder = Pool.Get(owner);
            if (builder == null)
            {
                builder = new PathBuilder();
                owner.AddMember(builder);
            }

            builder.Vertices = new List<VertexPoint>(vertexCapacity);
            builder.VertexIndices = new Dictionary<VertexPoint, ushort>(vertexCapacity);
            builder.Indicies = new OpenList<ushort>(indexCapacity);
            return builder;
        }

        /// <summary>
        /// The point's index, adding it when it is new.
        /// </summary>
        public ushort AddVertice(VertexPoint point)
        {
            if (!VertexIndices.TryGetValue(point, out var index))
            {
                index = (ushort)Vertices.Count;
                Vertices.Add(point);
                VertexIndices.Add(point, index);
            }

            return index;
        }

        /// <summary>
        /// A triangle of three points, added as needed. modifyMembers also gives each new point the
        /// triangle's normal.
        /// </summary>
        public void AddTriFace(VertexPoint v1, VertexPoint v2, VertexPoint v3, bool modifyMembers = true)
        {
            if (modifyMembers)
            {
                var normal = Vector3.Normalize(Vector3.Cross(v2.Position.Value - v1.Position.Value, v3.Position.Value - v1.Position.Value));
                foreach (var point in new[] { v1, v2, v3 })
                {
                    if (!VertexIndices.ContainsKey(point))
                    {
                        point.Normal = normal;
                    }
                }
            }

            Indicies.Add(AddVertice(v1));
            Indicies.Add(AddVertice(v2));
            Indicies.Add(AddVertice(v3));
        }

        /// <summary>
        /// The vertex at a position of the index list.
        /// </summary>
        public VertexPoint GetIndexedVertex(int indexPosition)
        {
            return Vertices[Indicies[indexPosition]];
        }

        /// <summary>
        /// The open borders of the triangles: edges that only one triangle uses, joined into loops.
        /// </summary>
        public BoundaryEdges GetBoundaryEdges()
        {
            var directed = new HashSet<(ushort, ushort)>();
            for (var i = 0; i + 2 < Indicies.Count; i += 3)
            {
                directed.Add((Indicies[i], Indicies[i + 1]));
                directed.Add((Indicies[i + 1], Indicies[i + 2]));
                directed.Add((Indicies[i + 2], Indicies[i]));
            }

            var next = new Dictionary<ushort, ushort>();
            foreach (var (from, to) in directed)
            {
                if (!directed.Contains((to, from)))
                {
                    next[from] = to;
                }
            }

            var result = new BoundaryEdges();
            while (next.Count > 0)
            {
                var boundary = new Boundary();
                var start = next.Keys.First();
                for (var from = start; next.TryGetValue(from, out var to); from = to)
                {
                    next.Remove(from);
                    boundary.Edges.Add((Vertices[from], Vertices[to]));
                }

                result.Boundaries.Add(boundary);
            }

            return result;
        }

        public BoundingBox? CalculateBoundingBox()
        {
            if (Vertices.Count == 0)
            {
                AABB = null;
                return AABB;
            }

            var min = new Vector3(float.MaxValue);
            var max = new Vector3(float.MinValue);
            foreach (var point in Vertices)
            {
                min = Vector3.Min(min, point.Position.Value);
                max = Vector3.Max(max, point.Position.Value);
            }

            AABB = new BoundingBox(min, max);
            return AABB;
        }

        /// <summary>
        /// The render mesh of the built triangles, or null when there are none. VBZero says
        /// whether points are moved back by their inverse skin transform (null: the builder's
        /// setting); setBuffers makes the GPU buffers, setVertexBuffer also binds the vertex buffer.
        /// </summary>
        public ODEMesh ToMesh(IGCFreeOwner owner, bool? VBZero = null, GraphicsDevice device = null, bool setVertexBuffer = false, bool setBuffers = true)
        {
            if (Vertices.Count == 0 || Indicies.Count == 0)
            {
                return null;
            }

            var applyInverseSkin = VBZero ?? ApplyPointInverseSkinTransformsOnCreateMesh;
            var mesh = new ODEMesh(owner, Vertices.Count, Indicies.Count);
            foreach (var point in Vertices)
            {
                var position = point.Position.Value;
                var normal = point.Normal;
                if (applyInverseSkin)
                {
                    var inverseSkin = point.GetInverseSkinTransform().value;
                    position = Vector3.Transform(position, inverseSkin);
                    normal = Vector3.Normalize(Vector3.TransformNormal(normal, inverseSkin));
                }

                mesh.vertices.Add(VertexPositionNormalTexColourAnim.Create(position, normal, point.TexCoords ?? Vector2.Zero, point.BlendIndicies, point.BlendWeights));
            }

            mesh.indicies.AddRange(Indicies);
            if (setBuffers)
            {
                device = device ?? DI.Import<GraphicsDevice>();
                mesh.SetVertexBuffer(device);
                mesh.SetIndexBuffer(device);
                if (setVertexBuffer)
                {
                    device.SetVertexBuffer(mesh.vertexBuffer);
                }
            }

            return mesh;
        }

        public void Clear()
        {
            Vertices = null;
            VertexIndices = null;
            Indicies = null;
            AABB = null;
            ApplyPointInverseSkinTransformsOnCreateMesh = false;
        }

        public void Free()
        {
            Pool.Free(this);
        }

        private static readonly GCFreeMemberPool<PathBuilder> Pool = new GCFreeMemberPool<PathBuilder>(1000);
    }

    /// <summary>
    /// A mesh's open borders.
    /// </summary>
    public class BoundaryEdges
    {
        public List<Boundary> Boundaries { get; } = new List<Boundary>();
    }

    /// <summary>
    /// One open border: its edges in order around it.
    /// </summary>
    public class Boundary
    {
        public List<(VertexPoint From, VertexPoint To)> Edges { get; } = new List<(VertexPoint From, VertexPoint To)>();

        /// <summary>
        /// The border's points in order, each once.
        /// </summary>
        public IEnumerable<VertexPoint> UniquePoints()
        {
            return Edges.Select(e => e.From).Distinct();
        }
    }
}
