/*
 * Tests mesh and animation code: triangulating a cube and a concave polygon, vertex and face
 * normals, OBJ and MTL export, cutting an exported clip into fixed frames and playing it back, and
 * inverse kinematics on a bone chain. Cube and Chain are internal so that ModelFileTests can build
 * its model from them. Meshes and vertices are created against the GCFreeOwner, which Dispose
 * frees along with the export folder if a test created it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CodeModel._2_0;
using CodeModel.Blockly.Models;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Ode.Animation;
using Ode.Model;
using Ode.Model.Native;
using SandboxLib.Cache;
using SandboxLib.Foundations;
using SandboxLib.MathSpace;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ode.Tests
{
    public class OdeTests : IDisposable
    {
        readonly GCFreeOwner owner = new GCFreeOwner();
        readonly string folder = Path.Combine(Path.GetTempPath(), "ode-" + Guid.NewGuid());

        public void Dispose()
        {
            owner.Dispose();
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        // A unit cube of six quads, each wound counter-clockwise seen from outside.
        internal static BMesh Cube(GCFreeOwner owner, BMaterial material)
        {
            var mesh = BMesh.Create(owner, "cube", null);
            // Corner i takes its coordinates from its bits (x from bit 0, y from bit 1, z from bit
            // 2), so corner 6 is (0,1,1); its UV is (x, y).
            var corners = Enumerable.Range(0, 8).Select(i => VertexPoint.Create(owner, new ModelLocalVec3(new Vector3(i & 1, (i >> 1) & 1, (i >> 2) & 1)), new Vector2(i & 1, (i >> 1) & 1))).ToArray();
            // The first quad, {0,2,3,1}, is the z = 0 face.
            int[][] quads = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
            foreach (var quad in quads)
                mesh.AddFace(quad.Select(i => corners[i]).ToList(), material);
            return mesh;
        }

        [Fact]
        public void ACubeIsTriangulatedAndGetsOutwardNormals()
        {
            // Six quads split into twelve triangles, while the eight shared corners stay eight
            // vertices.
            var triangles = Cube(owner, new BMaterial(1, "Red")).ToTriangles(owner);

            Assert.Equal(12, triangles.Faces.Count);
            Assert.All(triangles.Faces, f => Assert.Equal(3, f.Loops.Count));
            Assert.Equal(8, triangles.Vertices.Count);

            triangles.CalculateNormals();
            foreach (var vertex in triangles.Vertices)
            {
                // Each vertex normal must lie within about 26 degrees (dot above 0.9) of the
                // direction from the cube's centre (0.5, 0.5, 0.5) to the vertex.
                var outward = Vector3.Normalize(vertex.Position.Value - new Vector3(0.5f));
                Assert.True(Vector3.Dot(vertex.Normal, outward) > 0.9f, $"{vertex.Position.Value} has normal {vertex.Normal}");
            }
            // Every face normal must point away from the centre.
            Assert.All(triangles.Faces, f => Assert.True(Vector3.Dot(f.CalculateNormal(), f.GetCenter().Value - new Vector3(0.5f)) > 0));
        }

        [Fact]
        public void AnEarClippedConcavePolygonKeepsItsArea()
        {
            // An L shape: six corners, one of them reflex.
            var mesh = BMesh.Create(owner, "L", null);
            // The reflex corner is (1,1). The area is 2×2 minus 1×1 = 3, and six corners give 6 −
            // 2 = 4 triangles.
            var points = new[] { new Vector2(0, 0), new Vector2(2, 0), new Vector2(2, 1), new Vector2(1, 1), new Vector2(1, 2), new Vector2(0, 2) };
            mesh.AddFace(points.Select(p => VertexPoint.Create(owner, new ModelLocalVec3(new Vector3(p, 0)))).ToList(), null);

            var triangles = mesh.ToTriangles(owner);
            Assert.Equal(4, triangles.Faces.Count);
            // Half the z of the edges' cross product is a signed area, positive for
            // counter-clockwise triangles in the xy plane, so a sum of 3 also shows that no
            // triangle was flipped.
            var area = triangles.Faces.Sum(f => Vector3.Cross(f.Loops[1].Vertex.Position.Value - f.Loops[0].Vertex.Position.Value, f.Loops[2].Vertex.Position.Value - f.Loops[0].Vertex.Position.Value).Z / 2);
            Assert.Equal(3f, area, 4);
        }

        [Fact]
        public void TheObjExportWritesVerticesFacesMaterialsAndTheTexturePath()
        {
            var material = new BMaterial(1, "Red") { DiffuseTint = Color.Red };
            var mesh = Cube(owner, material);
            // GetMaterials returns the material list and, through out, an indexed form, which is
            // set on the model as well.
            var model = new ExportModel(mesh, new List<ODEBone>(), null) { Materials = mesh.GetMaterials(out var indexed) };
            model.IndexedMaterials = indexed;
            var obj = Path.Combine(folder, "cube.obj");

            // The scale of 2 doubles positions, so corner (1,1,1) is written as "v 2 2 2". The MTL
            // file takes its name from the texture, cube_diffuse, not from cube.obj.
            Assert.True(OdeOBJExporter.Export(new List<ExportModel> { model }, Matrix.CreateScale(2), obj, "Textures/cube_diffuse.png"));

            var lines = File.ReadAllLines(obj);
            Assert.Equal("mtllib cube_diffuse.mtl", lines[0]);
            Assert.Equal(8, lines.Count(l => l.StartsWith("v ")));
            Assert.Contains("v 2 2 2", lines);
            Assert.Equal(8, lines.Count(l => l.StartsWith("vt ")));
            Assert.Contains("usemtl Red", lines);
            var faces = lines.Where(l => l.StartsWith("f ")).ToList();
            Assert.Equal(6, faces.Count);
            // Quads stay four-corner faces with 1-based indices, and in the first face the vertex,
            // UV and normal indices are equal.
            Assert.Equal("f 1/1/1 2/2/2 3/3/3 4/4/4", faces[0]);

            var mtl = File.ReadAllLines(Path.Combine(folder, "cube_diffuse.mtl"));
            // A DiffuseTint of red becomes "Kd 1 0 0", and the texture path is written as given.
            Assert.Equal(new[] { "newmtl Red", "Kd 1 0 0", "Ks 0 0 0", "Ke 0 0 0", "illum 0", "d 1", "Ns 1", "map_Kd Textures/cube_diffuse.png" }, mtl);

            // The FBX SDK is not here: its stand-in refuses, and the export reports failure.
            Assert.False(OdeFBXExporter.Export(new List<ExportModel> { model }, Path.Combine(folder, "cube.fbx"), "Textures/cube_diffuse.png", true));
        }

        [Fact]
        public void AClipIsExportedAtItsFrameStepAndPlaysBackThroughItsPoses()
        {
            // moved shifts bone 0 by 10 along x; the first pose leaves it at the origin.
            var moved = new PoseBuilder().Translate(0, new Vector3(10, 0, 0)).ToDecomposedPose();
            var clip = new AnimationExportClip("walk");
            clip.Poses.Add(new TimedDecomposedPose(new PoseBuilder().ToDecomposedPose(), 0.1f, AnimInterpolation.Lerp));
            clip.Poses.Add(new TimedDecomposedPose(moved, 0.1f, AnimInterpolation.Lerp));
            clip.FillOutBlanks(new List<ODEBone> { new ODEBone { Name = "root" } });
            // AddFrames resamples the clip. The first 0.1 s segment becomes frames of 0.04, 0.04
            // and 0.02 s at x = 0, 4 and 8, that is, Lerp toward 10 at 0 s, 0.04 s and 0.08 s. The
            // last pose, at x = 10, gets 0.04 s, giving 0.14 s in all.
            clip.AddFrames();

            Assert.Equal(new[] { 0.04f, 0.04f, 0.02f, 0.04f }, clip.Poses.Select(p => (float)Math.Round(p.DurationSecs, 4)));
            Assert.Equal(new[] { 0f, 4f, 8f, 10f }, clip.Poses.Select(p => (float)Math.Round(p.Pose.BoneTransforms[0].Transform.translation.X, 3)));

            // Played back: half way through the first frame, the bone is half way to the next.
            var playable = new AnimationClip("walk");
            // Each exported frame is copied into a playable TimedPose that keeps its duration and
            // interpolation.
            foreach (var frame in clip.Poses)
            {
                var builder = new PoseBuilder();
                builder.AddPose(frame.Pose);
                playable.Poses.Add(new TimedPose(builder.ToPose(), frame.DurationSecs, frame.Interpolation));
            }
            var player = new OdeAnimationPlayer();
            player.SetClip(playable);
            // 0.02 s is half of the first 0.04 s frame, so Lerp between x = 0 and x = 4 gives 2.
            player.Update(TimeSpan.FromSeconds(0.02));
            Assert.True(player.GetAnimationTransform(new ODEBone { FlattenIndex = 0 }, out var transform));
            Assert.Equal(2f, transform.Translation.X, 3);

            // These updates bring the clip time to 0.22 s, past its 0.14 s total, so the clip has
            // ended.
            player.Update(TimeSpan.FromSeconds(0.05));
            player.Update(TimeSpan.FromSeconds(0.05));
            player.Update(TimeSpan.FromSeconds(0.05));
            player.Update(TimeSpan.FromSeconds(0.05));
            Assert.True(player.HasEnded);
        }

        // A chain of three bones along +Y, one unit each; the last is the end effector.
        internal static ODEModel Chain()
        {
            var model = new ODEModel();
            for (var i = 0; i < 3; i++)
            {
                // Bone i hangs from bone i − 1, so b0 gets −1 as its parent index.
                var bone = new ODEBone { Name = "b" + i, ParentFlattenIndex = i - 1 };
                bone.SetHeadTail(new Vector3(0, i, 0), new Vector3(0, i + 1, 0));
                bone.SetTransformMod(SRTMatrix.Identity);
                model.FlattenedBoneList.Add(bone);
            }
            // Called directly because the model was built in code rather than deserialized.
            model.OnDeserialization(null);
            return model;
        }

        [Fact]
        public void InverseKinematicsBringsTheChainsEndToAReachableTarget()
        {
            var model = Chain();
            // The target lies about 1.70 from the base (the square root of 1.2² + 1.2²), inside
            // the chain's reach of 3.
            var target = new Vector3(1.2f, 1.2f, 0);
            var ik = new InverseKinematics(model, model.FlattenedBoneList.ToArray(), target);

            // Index 2 is the last bone, b2, and its world translation must land within 0.1 of the
            // target.
            var end = ik.avatarWorldTransforms[2].Translation;
            Assert.True(Vector3.Distance(end, target) < 0.1f, $"end effector at {end}");
        }
    }
}
