// Stand-in for BEPUphysics v1 (the XNA-math build) and BEPUphysicsDrawer, its demo drawer; neither
// is served. It does not simulate: a Space holds the bodies and constraints added to it, a body
// keeps the position and orientation it is given, and the drawers keep what they are handed and
// draw nothing.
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

        public void Add(ISpaceObject spaceObject)
        {
            Objects.Add(spaceObject);
        }

        public void Remove(ISpaceObject spaceObject)
        {
            Objects.Remove(spaceObject);
        }
    }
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
    }
}

namespace BEPUphysicsDrawer.Lines
{
    public class LineDrawer
    {
        public List<object> DisplayedObjects { get; } = new List<object>();

        public LineDrawer(GraphicsDevice device)
        {
        }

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

    /// <summary>
    /// Lines that show an object; Update moves them onto the object.
    /// </summary>
    public abstract class LineDisplayObject<T>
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
    public struct Matrix3x3
    {
        public Matrix Value;

        public static Matrix3x3 CreateFromQuaternion(Quaternion rotation)
        {
            return new Matrix3x3 { Value = Matrix.CreateFromQuaternion(rotation) };
        }
    }
}
