/*
 * Exercises SandboxLib through xUnit facts: jump-point pathfinding around a wall, composing and
 * inverting transforms, segment and plane geometry, an XML round trip of an object graph, pooled
 * list reuse through an owner, and picking a mesh with a ray cast from the mouse. Shelf and Book
 * are the graph that the serialiser fact writes and reads back. Parallel test runs are turned off
 * for the assembly, so the facts that register with the static DI or reuse pooled lists never run
 * at the same time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using SandboxLib;
using SandboxLib.AI;
using SandboxLib.Cache;
using SandboxLib.Foundations;
using SandboxLib.GameMath;
using SandboxLib.Input.Mouse;
using SandboxLib.Utilities;
using SandboxLib.Utils;
using SandboxLib.View;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SandboxLib.Tests
{
    public class Shelf : ICustomisedTwoWaySerialiser
    {
        /// <summary>
        /// Maps the Label member to the serialiser's attribute writer and reader pair; members not
        /// in the table take the serialiser's default handling.
        /// </summary>
        public static Table<string, ToXmlMethod, FromXmlMethod> GetCustomTwoWaySerialiserTable()
        {
            var table = new Table<string, ToXmlMethod, FromXmlMethod>();
            table.Add("Label", TwoWaySerialiser<Shelf>.ToAttribute, TwoWaySerialiser<Shelf>.FromAttribute);
            return table;
        }

        public event EventHandler Moved;
        public string Label { get; set; }
        public int Height { get; set; }
        public List<Book> Books { get; } = new List<Book>();
        /// <summary>
        /// Size is a public field, not a property, so the round trip checks that fields are carried
        /// as well as properties.
        /// </summary>
        public Vector2 Size;
        public Book Favourite { get; set; }
    }

    public class Book
    {
        public string Title { get; set; }
        public float Weight { get; set; }
    }

    public class SandboxLibTests
    {
        [Fact]
        public void JumpPointSearchFindsAPathAroundAWallOnItsFirstSearch()
        {
            // A wall across x = 4 with a gap at the bottom row.
            Func<int, int, bool> walkable = (x, y) => x >= 0 && y >= 0 && x < 10 && y < 10 && (x != 4 || y == 9);
            // The only opening in column 4 is (4, 9), so a path from (0, 0) to (9, 0) has to drop
            // to the bottom row and climb back up.
            var path = new JumpPointSearchPathfind(10, 10).FindPath(new Point(0, 0), new Point(9, 0), walkable);

            Assert.NotNull(path);
            Assert.Equal(new Point(0, 0), path.First());
            Assert.Equal(new Point(9, 0), path.Last());
            Assert.Contains(new Point(4, 9), path);
            Assert.All(path, p => Assert.True(walkable(p.X, p.Y)));
            // Each pair of consecutive points differs by at most one on each axis, which shows the
            // path comes back as single grid steps rather than only jump points.
            Assert.All(path.Zip(path.Skip(1)), step => Assert.True(Math.Abs(step.First.X - step.Second.X) <= 1 && Math.Abs(step.First.Y - step.Second.Y) <= 1));
        }

        [Fact]
        public void ComposedTransformsMapPointsAndInvertBack()
        {
            // Steps apply in the order written: UnitX scaled by 2 gives (2, 0, 0), a quarter turn
            // about Z gives (0, 2, 0), and the translation gives (1, 4, 3).
            var matrix = Transform.Identity().ConcatScale(2).ConcatRotationZ(MathHelper.PiOver2).ConcatTranslation(new Vector3(1, 2, 3)).Final();
            // Round trims the float error that the quarter turn leaves on components that should
            // be zero.
            Assert.Equal(new Vector3(1, 4, 3), Round(Vector3.Transform(Vector3.UnitX, matrix)));

            var inverse = matrix.ToTransform().ToInverse().Final();
            Assert.Equal(Vector3.UnitX, Round(Vector3.Transform(new Vector3(1, 4, 3), inverse)));
        }

        [Fact]
        public void ASegmentSnapsAHitNearItsEndAndHoldsNoPointBeyondIt()
        {
            // A normal of UnitZ with D = -95 gives the plane z = 95, so the segment from the
            // origin to z = 100 crosses it 5 short of its end; a tolerance of 10 reports the hit
            // as Point2 and snaps it to that end.
            var plane = new Plane(Vector3.UnitZ, -95);
            Assert.True(MathUtils.LineSegmentIntersectsPlane(plane, Vector3.Zero, new Vector3(0, 0, 100), out var point, out var type, 10));
            Assert.Equal(MathUtils.ClosestPointType.Point2, type);
            Assert.Equal(new Vector3(0, 0, 100), point);

            // The origin lies on the segment's line, one short of its start.
            Assert.False(MathUtils.PointIsOnLineSegment(Vector3.UnitX, new Vector3(2, 0, 0), Vector3.Zero));
            // The nearest point of the segment from (1, 0, 0) to (2, 0, 0) is its start, so the
            // distance from the origin is 1.
            Assert.Equal(1, MathUtils.ClosestDistanceToLineSegment(Vector3.UnitX, new Vector3(2, 0, 0), Vector3.Zero));
        }

        [Fact]
        public void AnObjectGraphWithAListAndStringsIsReadBackEqual()
        {
            // Favourite stays null; Label is written as an attribute.
            var shelf = new Shelf { Label = "Fiction", Height = 180, Size = new Vector2(90, 30) };
            shelf.Books.Add(new Book { Title = "Dune", Weight = 0.5f });
            shelf.Books.Add(new Book { Title = "Emma", Weight = 0.25f });
            // A fresh GUID name keeps runs from clashing, and the finally block removes the file
            // even when an assertion fails.
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            try
            {
                new TwoWaySerialiser<Shelf>().ToFile(file, shelf);
                var loaded = new TwoWaySerialiser<Shelf>().FromFile(file);

                Assert.Equal("Fiction", loaded.Label);
                Assert.Equal(180, loaded.Height);
                Assert.Equal(new Vector2(90, 30), loaded.Size);
                Assert.Null(loaded.Favourite);
                // Order and values of the list entries must both come back intact.
                Assert.Equal(new[] { "Dune:0.5", "Emma:0.25" }, loaded.Books.Select(b => $"{b.Title}:{b.Weight}"));
            }
            finally
            {
                File.Delete(file);
            }

            var unnamed = new Color(1, 2, 3, 4);
            Assert.Equal(unnamed, TwoWaySerialiser<Shelf>.FromColourText(TwoWaySerialiser<Shelf>.ToColourText(unnamed).Value));
        }

        [Fact]
        public void AListFreedWithItsOwnerIsReusedCleared()
        {
            OpenList<int> first;
            // Disposing this owner is expected to return the list to the pool, so the next Create
            // of the same type hands back the same instance.
            using (var owner = new GCFreeOwner())
            {
                first = OpenList<int>.Create(owner, 4, true);
                first.Add(7);
            }

            using (var owner = new GCFreeOwner())
            {
                var second = OpenList<int>.Create(owner, 4, true);
                Assert.Same(first, second);
                Assert.Empty(second);
                // The reused list is cleared and now belongs to the new owner rather than the
                // disposed one.
                Assert.Same(owner, second.Owner);
            }
        }

        [Fact]
        public void TheMouseRayThroughTheMiddlePicksTheFrontOfABox()
        {
            // The cursor at (50, 50) is the centre of the 100 by 100 viewport, so the ray runs
            // straight down the camera's view axis.
            var mouse = new SandboxLib.Input.Mouse.Mouse { curState = new MouseState(50, 50, 0, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released) };
            var view = new CustomView { ViewMatrix = Matrix.CreateLookAt(new Vector3(0, 0, 10), Vector3.Zero, Vector3.Up) };
            // No device is needed when the viewport is given.
            SandboxLib.Foundations.DI.Register<Microsoft.Xna.Framework.Graphics.GraphicsDevice>(null, typeof(SandboxLibTests));
            var ray = new MouseRay(mouse, view, new CustomProjection(100, 100));
            // Clearing under this test's type as key removes the null device registration right
            // after MouseRay has been built.
            SandboxLib.Foundations.DI.Clear(typeof(SandboxLibTests));
            ray.UpdateMouseRay(new Microsoft.Xna.Framework.Graphics.Viewport(0, 0, 100, 100));

            // A unit cube's front (z = 1) and back (z = -1) faces, two triangles each.
            var box = new[]
            {
                new Vector3(-1, -1, 1), new Vector3(1, -1, 1), new Vector3(1, 1, 1), new Vector3(-1, -1, 1), new Vector3(1, 1, 1), new Vector3(-1, 1, 1),
                new Vector3(-1, -1, -1), new Vector3(1, 1, -1), new Vector3(1, -1, -1), new Vector3(-1, -1, -1), new Vector3(-1, 1, -1), new Vector3(1, 1, -1),
            };
            // The translation moves the front face to z = 3 and the back face to z = 1, so a ray
            // from z = 10 reaches the front face first.
            var hit = PolygonPicker.Pick(ray, Matrix.CreateTranslation(0, 0, 2), box);

            Assert.NotNull(hit.IntersectionDistance);
            Assert.Equal(3f, (ray.Ray.Position + ray.Ray.Direction * hit.IntersectionDistance.Value).Z, 3);
            // Vertex1 is reported after the world matrix is applied, which is why its z is 1 + 2 =
            // 3.
            Assert.Equal(3f, hit.Vertex1.Z);
        }

        static Vector3 Round(Vector3 v) => new Vector3(MathF.Round(v.X, 4), MathF.Round(v.Y, 4), MathF.Round(v.Z, 4));
    }
}
