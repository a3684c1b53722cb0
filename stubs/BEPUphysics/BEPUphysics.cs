// Stand-in for BEPUphysics v1 (the XNA-math build) and BEPUphysicsDrawer, its demo drawer; neither
// is served. It does not simulate: a Space holds the bodies and constraints added to it, a body
// keeps the position and orientation it is given, and the drawers keep what they are handed and
// draw nothing. A convex hull is computed for real (its shape is exported as a mesh).
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BEPUphysics
{
    public interface ISpaceObject
    {
    }

    public class Space
    {
        public List<ISpaceObject> Objects { get; } = new List<ISpaceObject>();

        public ForceUpdater ForceUpdater { get; } = new ForceUpdater();

        public Space()
        {
        }

        public Space(BEPUutilities.Threading.ParallelLooper looper)
        {
        }

        /// <summary>
        /// A step of the simulation, which the stand-in does not run.
        /// </summary>
        public void Update(float dt)
        {
        }

        /// <summary>
        /// The stand-in has no collision detection: a ray hits nothing.
        /// </summary>
        public bool RayCast(Ray ray, float maximumLength, Func<BroadPhaseEntries.BroadPhaseEntry, bool> filter, out RayCastResult result)
        {
            result = default;
            return false;
        }

        public void Add(ISpaceObject spaceObject)
        {
            Objects.Add(spaceObject);
        }

        public void Remove(ISpaceObject spaceObject)
        {
            Objects.Remove(spaceObject);
        }

        public IReadOnlyList<Entities.Entity> Entities => System.Linq.Enumerable.ToList(System.Linq.Enumerable.OfType<Entities.Entity>(Objects));
    }
}

namespace BEPUphysics
{
    public class ForceUpdater
    {
        public Vector3 Gravity { get; set; }
    }

    public struct RayCastResult
    {
        public BEPUutilities.RayHit HitData;
        public BroadPhaseEntries.BroadPhaseEntry HitObject;
    }

    /// <summary>
    /// The demos' scaling of the engine's tolerances to a world's units, which the stand-in has none of.
    /// </summary>
    public static class PhysicsConfigurationHelper
    {
        public static void ApplyScale(Space space, float scale)
        {
        }
    }
}

namespace BEPUphysics.BroadPhaseEntries
{
    public class BroadPhaseEntry
    {
        public CollisionRuleManagement.CollisionRules CollisionRules { get; } = new CollisionRuleManagement.CollisionRules();
    }
}

namespace BEPUphysics.BroadPhaseEntries.MobileCollidables
{
    public class EntityCollidable : BroadPhaseEntry
    {
        public Entities.Entity Entity { get; set; }
    }
}

namespace BEPUphysics.CollisionRuleManagement
{
    public enum CollisionRule { Defer, NoNarrowPhasePair, NoNarrowPhaseUpdate, Normal, NoSolver, NoBroadPhase }

    public class CollisionRules
    {
        public CollisionRule Personal { get; set; } = CollisionRule.Defer;
    }
}

namespace BEPUphysics.CollisionShapes
{
    public enum MobileMeshSolidity { Clockwise, Counterclockwise, DoubleSided, Solid }
}

namespace BEPUphysics.Entities
{
    public class EntityActivityInformation
    {
        public bool IsActive { get; private set; } = true;

        public void Activate()
        {
            IsActive = true;
        }
    }

    public class Entity : ISpaceObject
    {
        public Vector3 Position { get; set; }

        public Quaternion Orientation { get; set; } = Quaternion.Identity;

        public object Tag { get; set; }

        public float Mass { get; set; }

        public EntityActivityInformation ActivityInformation { get; } = new EntityActivityInformation();

        public bool IsDynamic { get; private set; }

        public BEPUutilities.Matrix3x3 OrientationMatrix
        {
            get => BEPUutilities.Matrix3x3.CreateFromQuaternion(Orientation);
            set => Orientation = Quaternion.CreateFromRotationMatrix(value.Value);
        }

        /// <summary>
        /// The body's collision shape, which the drawers read; here the body itself.
        /// </summary>
        public Entity CollisionInformation => this;

        public void BecomeDynamic(float mass)
        {
            Mass = mass;
            IsDynamic = true;
        }

        /// <summary>
        /// Rotation then translation; a scale in a matrix set here is dropped.
        /// </summary>
        public Matrix WorldTransform
        {
            get => Matrix.CreateFromQuaternion(Orientation) * Matrix.CreateTranslation(Position);
            set
            {
                value.Decompose(out _, out var rotation, out var translation);
                Orientation = rotation;
                Position = translation;
            }
        }
    }
}

namespace BEPUphysics.Entities.Prefabs
{
    using BEPUphysics.Entities;

    public class Box : Entity
    {
        public float Width { get; set; }
        public float Height { get; set; }
        public float Length { get; set; }

        public Box(Vector3 position, float width, float height, float length)
        {
            Position = position;
            Width = width;
            Height = height;
            Length = length;
        }

        public Box(Vector3 position, float width, float height, float length, float mass) : this(position, width, height, length)
        {
            Mass = mass;
        }
    }

    public class Sphere : Entity
    {
        public float Radius { get; set; }

        public Sphere(Vector3 position, float radius)
        {
            Position = position;
            Radius = radius;
        }
    }

    public class Capsule : Entity
    {
        public float Length { get; set; }
        public float Radius { get; set; }

        public Capsule(Vector3 position, float length, float radius)
        {
            Position = position;
            Length = length;
            Radius = radius;
        }
    }

    /// <summary>
    /// A mesh body; the vertices are kept as given.
    /// </summary>
    public class MobileMesh : Entity
    {
        public Vector3[] Vertices { get; }
        public ushort[] Indices { get; }

        public MobileMesh(Vector3[] vertices, ushort[] indices, BEPUutilities.AffineTransform localTransform, BEPUphysics.CollisionShapes.MobileMeshSolidity solidity)
        {
            Vertices = vertices;
            Indices = indices;
        }
    }

    /// <summary>
    /// The convex hull of a set of points, centred on its position (the points' mean), as BEPU
    /// centres a hull. Throws when the points span no volume.
    /// </summary>
    public class ConvexHull : Entity
    {
        /// <summary>
        /// The hull's outward triangles, as indices into HullVertices.
        /// </summary>
        public List<int> HullTriangles { get; } = new List<int>();

        public List<Vector3> HullVertices { get; } = new List<Vector3>();

        public ConvexHull(IList<Vector3> points)
        {
            var centre = Vector3.Zero;
            foreach (var point in points)
            {
                centre += point;
            }

            Position = centre / points.Count;
            var local = new List<Vector3>();
            foreach (var point in points)
            {
                local.Add(point - Position);
            }

            Build(local);
        }

        // Incremental hull: a first tetrahedron, then each outside point replaces the faces it sees.
        private void Build(List<Vector3> p)
        {
            const float epsilon = 1e-5f;
            int a = 0, b = -1, c = -1, d = -1;
            for (var i = 1; i < p.Count && b < 0; i++)
                if ((p[i] - p[a]).LengthSquared() > epsilon) b = i;
            for (var i = 1; i < p.Count && b >= 0 && c < 0; i++)
                if (Vector3.Cross(p[b] - p[a], p[i] - p[a]).LengthSquared() > epsilon) c = i;
            for (var i = 1; i < p.Count && c >= 0 && d < 0; i++)
                if (System.Math.Abs(Vector3.Dot(Vector3.Cross(p[b] - p[a], p[c] - p[a]), p[i] - p[a])) > epsilon) d = i;
            if (d < 0)
            {
                throw new ArgumentException("The points of a convex hull must span a volume.");
            }

            var faces = new List<int[]>();
            void AddFace(int i, int j, int k, Vector3 inside)
            {
                var normal = Vector3.Cross(p[j] - p[i], p[k] - p[i]);
                faces.Add(Vector3.Dot(normal, inside - p[i]) > 0 ? new[] { i, k, j } : new[] { i, j, k });
            }

            var interior = (p[a] + p[b] + p[c] + p[d]) / 4;
            AddFace(a, b, c, interior);
            AddFace(a, b, d, interior);
            AddFace(a, c, d, interior);
            AddFace(b, c, d, interior);
            for (var n = 0; n < p.Count; n++)
            {
                var visible = faces.FindAll(f => Vector3.Dot(Vector3.Cross(p[f[1]] - p[f[0]], p[f[2]] - p[f[0]]), p[n] - p[f[0]]) > epsilon);
                if (visible.Count == 0)
                {
                    continue;
                }

                // The horizon: edges of visible faces that no other visible face shares.
                var horizon = new List<(int, int)>();
                foreach (var f in visible)
                    for (var e = 0; e < 3; e++)
                    {
                        var from = f[e];
                        var to = f[(e + 1) % 3];
                        if (!visible.Exists(g => g != f && ((g[0] == to && g[1] == from) || (g[1] == to && g[2] == from) || (g[2] == to && g[0] == from))))
                            horizon.Add((from, to));
                    }

                faces.RemoveAll(visible.Contains);
                foreach (var (from, to) in horizon)
                    faces.Add(new[] { from, to, n });
            }

            var map = new Dictionary<int, int>();
            foreach (var f in faces)
                foreach (var i in f)
                {
                    if (!map.TryGetValue(i, out var index))
                    {
                        index = HullVertices.Count;
                        map.Add(i, index);
                        HullVertices.Add(p[i]);
                    }

                    HullTriangles.Add(index);
                }
        }
    }
}

namespace BEPUphysics.Constraints.TwoEntity.Joints
{
    using BEPUphysics.Entities;

    public abstract class Joint : ISpaceObject
    {
        public Entity ConnectionA { get; }
        public Entity ConnectionB { get; }

        protected Joint(Entity connectionA, Entity connectionB)
        {
            ConnectionA = connectionA;
            ConnectionB = connectionB;
        }
    }

    public class BallSocketJoint : Joint
    {
        public Vector3 Anchor { get; }

        public BallSocketJoint(Entity connectionA, Entity connectionB, Vector3 anchor) : base(connectionA, connectionB)
        {
            Anchor = anchor;
        }
    }
}

namespace BEPUphysics.Constraints.TwoEntity.JointLimits
{
    using BEPUphysics.Constraints.TwoEntity.Joints;
    using BEPUphysics.Entities;

    public class EllipseSwingLimit : Joint
    {
        public Vector3 TwistAxis { get; }
        public float MaximumAngleX { get; }
        public float MaximumAngleY { get; }

        public EllipseSwingLimit(Entity connectionA, Entity connectionB, Vector3 twistAxis, float maximumAngleX, float maximumAngleY) : base(connectionA, connectionB)
        {
            TwistAxis = twistAxis;
            MaximumAngleX = maximumAngleX;
            MaximumAngleY = maximumAngleY;
        }
    }

    public class TwistLimit : Joint
    {
        public Vector3 AxisA { get; }
        public Vector3 AxisB { get; }
        public float MinimumAngle { get; }
        public float MaximumAngle { get; }

        public TwistLimit(Entity connectionA, Entity connectionB, Vector3 axisA, Vector3 axisB, float minimumAngle, float maximumAngle) : base(connectionA, connectionB)
        {
            AxisA = axisA;
            AxisB = axisB;
            MinimumAngle = minimumAngle;
            MaximumAngle = maximumAngle;
        }
    }
}

namespace BEPUphysics.PositionUpdating
{
    /// <summary>
    /// The demos' grab spring: pulls a grabbed point of a body towards a goal.
    /// </summary>
    public class MotorizedGrabSpring : ISpaceObject
    {
        public bool IsUpdating { get; set; }
        public Vector3 GoalPosition { get; set; }
        public Vector3 GrabbedPosition { get; set; }
        public Entities.Entity Entity { get; private set; }
        public bool IsGrabbing => Entity != null;

        public void Setup(Entities.Entity entity, Vector3 grabLocation)
        {
            Entity = entity;
            GrabbedPosition = GoalPosition = grabLocation;
            IsUpdating = true;
        }

        public void Release()
        {
            Entity = null;
            IsUpdating = false;
        }
    }
}

namespace BEPUphysicsDrawer.Lines
{
    public class LineDrawer
    {
        public List<object> DisplayedObjects { get; } = new List<object>();

        /// <summary>
        /// The display class of each kind of object.
        /// </summary>
        public Dictionary<Type, Type> DisplayTypes { get; } = new Dictionary<Type, Type>();

        public LineDrawer(GraphicsDevice device)
        {
        }

        public LineDisplayObjectBase Add(object displayedObject)
        {
            DisplayedObjects.Add(displayedObject);
            return new LineDisplayObjectBase();
        }

        public void Update()
        {
        }

        public void Draw(Matrix view, Matrix projection)
        {
        }

        public void Clear()
        {
            DisplayedObjects.Clear();
        }
    }

    public class Line
    {
        public Color ColorA { get; }
        public Color ColorB { get; }
        public Vector3 PositionA { get; set; }
        public Vector3 PositionB { get; set; }

        public Line(Color colorA, Color colorB, LineDrawer drawer)
        {
            ColorA = colorA;
            ColorB = colorB;
        }
    }

    public class LineDisplayObjectBase
    {
        public bool IsDrawing { get; set; } = true;
    }

    /// <summary>
    /// Lines that show an object; Update moves them onto the object.
    /// </summary>
    public abstract class LineDisplayObject<T> : LineDisplayObjectBase
    {
        protected readonly List<Line> myLines = new List<Line>();

        public T LineObject { get; }

        public LineDrawer Drawer { get; }

        protected LineDisplayObject(LineDrawer drawer, T lineObject)
        {
            Drawer = drawer;
            LineObject = lineObject;
        }

        public virtual bool IsActive => true;

        public abstract void Update();
    }
}

namespace BEPUphysicsDrawer.Models
{
    public class ModelDrawer
    {
        public List<object> DisplayedObjects { get; } = new List<object>();

        public void Add(object displayedObject)
        {
            DisplayedObjects.Add(displayedObject);
        }

        public void Update()
        {
        }

        public void Draw(Matrix view, Matrix projection)
        {
        }

        public void Clear()
        {
            DisplayedObjects.Clear();
        }
    }

    public static class DisplayConvexHull
    {
        /// <summary>
        /// The triangles of a convex hull, in its local space.
        /// </summary>
        public static void GetShapeMeshData(BEPUphysics.Entities.Entity collidable, List<VertexPositionNormalTexture> vertices, List<ushort> indices)
        {
            var hull = (BEPUphysics.Entities.Prefabs.ConvexHull)collidable;
            for (var i = 0; i < hull.HullTriangles.Count; i += 3)
            {
                var a = hull.HullVertices[hull.HullTriangles[i]];
                var b = hull.HullVertices[hull.HullTriangles[i + 1]];
                var c = hull.HullVertices[hull.HullTriangles[i + 2]];
                var normal = Vector3.Normalize(Vector3.Cross(b - a, c - a));
                foreach (var corner in new[] { a, b, c })
                {
                    indices.Add((ushort)vertices.Count);
                    vertices.Add(new VertexPositionNormalTexture(corner, normal, Vector2.Zero));
                }
            }
        }
    }

    public class InstancedModelDrawer : ModelDrawer
    {
        public InstancedModelDrawer(GraphicsDevice device, IServiceProvider services)
        {
        }
    }
}

namespace BEPUutilities
{
    /// <summary>
    /// A 3x3 rotation/scale matrix, held as an XNA matrix without translation.
    /// </summary>
    public struct AffineTransform
    {
        public Matrix Value;

        public static AffineTransform Identity => new AffineTransform { Value = Matrix.Identity };
    }

    public struct Matrix3x3
    {
        public Matrix Value;

        public static Matrix3x3 CreateFromQuaternion(Quaternion rotation)
        {
            return new Matrix3x3 { Value = Matrix.CreateFromQuaternion(rotation) };
        }
    }

    /// <summary>
    /// Where a ray hit, and how far along it (in units of the ray's direction).
    /// </summary>
    public struct RayHit
    {
        public Vector3 Location;
        public float T;
    }

    /// <summary>
    /// The engine's own ray and plane types, which the XNA build leaves to XNA's.
    /// </summary>
    public struct Ray
    {
    }

    public struct Plane
    {
    }
}

namespace BEPUutilities.Threading
{
    /// <summary>
    /// The engine's thread pool for its loops; the stand-in runs none.
    /// </summary>
    public class ParallelLooper
    {
        public void AddThread()
        {
        }
    }
}
