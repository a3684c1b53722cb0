/*
 * Saves a model built from OdeTests.Cube and OdeTests.Chain with one clip, reads it back through
 * both the binary Export/Import pair and the ExportXML/ImportXML pair, and compares meshes, bones,
 * parent links and poses. The constructor runs one frame so that the game has a GraphicsDevice,
 * then registers it with DI under this test type. Dispose clears that registration, then frees the
 * owner and the game and deletes the temporary file.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Ode.Animation;
using Ode.Model;
using SandboxLib.Cache;
using SandboxLib.Foundations;
using Xunit;

namespace Ode.Tests
{
    // Runs under Xvfb with Mesa: meshes load into GPU buffers, and MonoGame needs a window for its
    // OpenGL device.
    public class ModelFileTests : IDisposable
    {
        class DeviceGame : Game
        {
            public DeviceGame()
            {
                // The manager attaches itself to the game when constructed, so it needs no field.
                new GraphicsDeviceManager(this);
            }
        }

        readonly DeviceGame game = new DeviceGame();
        readonly GCFreeOwner owner = new GCFreeOwner();
        readonly string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ode");

        public ModelFileTests()
        {
            game.RunOneFrame();
            DI.Register(game.GraphicsDevice, typeof(ModelFileTests));
        }

        public void Dispose()
        {
            DI.Clear(typeof(ModelFileTests));
            owner.Dispose();
            game.Dispose();
            File.Delete(file);
        }

        ODEModel Model()
        {
            // The cube mesh is converted and its model taken; the three chain bones are then added
            // to its bone list.
            var model = OdeTests.Cube(owner, new BMaterial(1, "Red")).ToModel(owner, new object(), false, false).OdeType;
            var chain = OdeTests.Chain();
            model.FlattenedBoneList.AddRange(chain.FlattenedBoneList);
            var clip = new AnimationClip("wave");
            // Bone 1 moves by UnitX over 0.5 s; both tests read these values back.
            clip.Poses.Add(new TimedPose(new PoseBuilder().Translate(1, Vector3.UnitX).ToPose(), 0.5f, AnimInterpolation.SLerp));
            model.Animations.Add(clip.Name, clip);
            return model;
        }

        [Fact]
        public void AModelSavedAndLoadedKeepsItsMeshBonesAndClips()
        {
            var saved = Model();
            saved.Export(file);
            var loaded = ODEModel.Import(file);

            var mesh = loaded.Meshes.Single();
            Assert.Equal(saved.Meshes[0].vertices.Select(v => v.Position), mesh.vertices.Select(v => v.Position));
            // Six quads become 12 triangles of 3 indices each, so 36 indices.
            Assert.Equal(36, mesh.indicies.Count);
            Assert.Equal(saved.Meshes[0].indicies.Select(i => i), mesh.indicies.Select(i => i));
            // Import also puts the mesh into a GPU vertex buffer.
            Assert.NotNull(mesh.vertexBuffer);
            Assert.Equal(new[] { "b0", "b1", "b2" }, loaded.FlattenedBoneList.Select(b => b.Name));
            // b2's parent is b1, rebuilt as a reference after loading.
            Assert.Same(loaded.FlattenedBoneList[1], loaded.FlattenedBoneList[2].ParentBone);
            Assert.Equal(Vector3.UnitX, loaded.Animations["wave"].Poses[0].Pose.BoneTransforms[1].Translation);
        }

        [Fact]
        public void AModelWrittenAsXmlIsReadBackWithItsClipsAndBoneLinks()
        {
            var saved = Model();
            saved.ExportXML(file);
            var loaded = ODEModel.ImportXML(file);

            Assert.Equal(0.5f, loaded.Animations["wave"].Poses.Single().DurationSecs);
            Assert.Same(loaded.FlattenedBoneList[0], loaded.FlattenedBoneList[1].ParentBone);
            Assert.Equal(3, loaded.FlattenedBindPose.Count);
        }
    }
}
