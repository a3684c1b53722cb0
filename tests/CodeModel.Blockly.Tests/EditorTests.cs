/*
 * Each test drives an EditorHost through the editor's own calls and then reads the result. It
 * creates or reopens a project, adds workspace items built from the Workspaces XML helpers, opens
 * an item, sends change events and page navigations, selects a root block and calls Update. The
 * checks read the block tree through Block, the rendered meshes through Model and Faces, and the
 * project's error list and export settings. Update has to follow each edit or selection before its
 * results are checked. The assembly attribute runs tests one at a time, so no two of them use the
 * static BProject state (selection, session, display flags) together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CodeModel.Blockly.Models;
using CodeModel.Blockly.Models.Blocks;
using CodeModel.Blockly.Models.Compose;
using CodeModel.Blockly.Models._3d;
using CodeModel.RagdollUnityClasses;
using Eto.Forms;
using Microsoft.Xna.Framework;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CodeModel.Blockly.Tests
{
    /// <summary>
    /// The model jobs run as the editor runs them: workspaces in a project, edits and clicks from
    /// the block editor's page, and the 3D view's frames building the selected model.
    /// </summary>
    public class EditorTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test starts with a fresh host
        /// from this initializer.
        /// </summary>
        readonly EditorHost editor = new EditorHost();

        /// <summary>
        /// xUnit calls Dispose after each test, which releases that test's host.
        /// </summary>
        public void Dispose() => editor.Dispose();

        /// <summary>
        /// Searches every tree in the master for the id and casts the first block found. It throws
        /// if no tree holds the id, or if the block is not a T.
        /// </summary>
        T Block<T>(string id) where T : BlocklyBlock => (T)editor.Master.Trees.Select(t => t.TryFindBlock(id)).First(b => b != null);

        /// <summary>
        /// Assert.Single fails unless exactly one render model is selected, so any test reading
        /// Model must have one selected root.
        /// </summary>
        static RenderModel Model => Assert.Single(BProject.UserSelection.RenderModels);

        /// <summary>
        /// The corners of each face of a mesh, where the view shows them.
        /// </summary>
        static List<Vector3[]> Faces(RenderMesh mesh)
        {
            // A mesh with no World gives null through the ?. chain, and its corners are then used
            // untransformed.
            var world = mesh.bMesh.World?.Transform.Transform.value ?? Matrix.Identity;
            // Gives one array per face, in loop order, with each corner moved by the world matrix.
            // A layer offset by 5 along X and Z shows its origin tip at (5,0,5).
            return mesh.bMesh.Faces.Select(f => f.Loops.Select(l => Vector3.Transform(l.Vertex.Position.Value, world)).ToArray()).ToList();
        }

        /// <summary>
        /// Transformed floats seldom match exactly, so a corner counts as used when it lies within
        /// 1e-3 of the given point.
        /// </summary>
        static bool Uses(List<Vector3[]> faces, Vector3 corner) => faces.Any(f => f.Any(c => Vector3.Distance(c, corner) < 1e-3f));

        /// <summary>
        /// Mirrors the page's change event for one field of one block.
        /// </summary>
        static object FieldChange(string blockId, string name, string newValue) => new { type = "change", element = "field", blockId, name, newValue };

        [Fact]
        public void AProjectIsSavedReopenedAndAnEditIsAutosavedIntoTheSession()
        {
            // The returned path of the project file is used later to reopen the project and to
            // overwrite it.
            var file = editor.CreateProject("shapes");
            var xml = Workspaces.Xml(Workspaces.Pattern("box", "p1", 20));
            editor.AddItem("box", xml, TimelineTabItemType.Pattern);
            editor.Project.Save(false);

            // Reopening rebuilds the project and its trees from what Save wrote to disk.
            editor.OpenProject(file);
            var item = Assert.IsType<TimelineItem>(Assert.Single(editor.Project.project.Root.Children));
            // Compares the parsed XML trees rather than the raw strings, so text formatting in the
            // saved item does not matter.
            Assert.True(System.Xml.Linq.XNode.DeepEquals(System.Xml.Linq.XElement.Parse(xml), System.Xml.Linq.XElement.Parse(item.TabItems.Single().Xml)));
            Assert.IsType<PatternExtrudeProcessVarBlock>(Assert.Single(Assert.Single(editor.Master.Trees).RootBlocks));

            // The autosave hook is replaced so the test can wait on it: the change below triggers
            // it, and the event signals when the item has been saved.
            var autosaved = new ManualResetEventSlim();
            editor.Project.AutoSaveWorkspace = () =>
            {
                item.Save(true);
                autosaved.Set();
            };
            editor.Open(item);
            editor.Change(FieldChange("p1", "processName", "crate"));
            // Fails if the autosave has not run within 20 seconds.
            Assert.True(autosaved.Wait(TimeSpan.FromSeconds(20)));
            // With Save(true) the item is written into the _activeSession_ folder under the
            // solution, in a folder per project.
            Assert.True(File.Exists(Path.Combine(editor.Project.project.SolutionDir, "_activeSession_", "shapes", "box.item")));
            Assert.True(BProject.saveSession.IsDirty);

            // Text that is not a project makes Load return null rather than throw.
            File.WriteAllText(file, "not a project");
            Assert.Null(BProject.Load(file));
        }

        [Fact]
        public void AnEditIsEvaluatedAgainFromItsRootOnAndNothingBelowABreak()
        {
            editor.CreateProject("shapes");
            // Four roots: two patterns, a break at y 200, and a third pattern below it.
            var item = editor.AddItem("shapes", Workspaces.Xml(Workspaces.Pattern("first", "p1", 20), Workspaces.Pattern("second", "p2", 20, y: 100), Workspaces.Break("stop", 200), Workspaces.Pattern("third", "p3", 20, y: 300)), TimelineTabItemType.Pattern);
            editor.Open(item);
            editor.Select("p2");
            editor.Update();

            var first = Block<PatternExtrudeProcessVarBlock>("p1").process;
            Assert.NotNull(first);
            // The pattern below the break is never evaluated, so its process stays null.
            Assert.Null(Block<PatternExtrudeProcessVarBlock>("p3").process);
            // The pyramid ends at the line's length of 20, so its lowest vertex is at Y -20.
            Assert.Equal(-20, Model.renderMeshes.Single().bMesh.Vertices.Min(v => v.Position.Value.Y), 3);

            // Replaces p2's line with one from the origin to Y 40.
            editor.Change(FieldChange("p2_line", "surface", Workspaces.Bezier(false, new[] { Vector3.Zero, new Vector3(0, 40, 0) })));
            editor.Update();

            // The root above the edited one is not evaluated again: it keeps the same process
            // object.
            Assert.Same(first, Block<PatternExtrudeProcessVarBlock>("p1").process);
            // The model now reaches Y -40, the new line's length.
            Assert.Equal(-40, Model.renderMeshes.Single().bMesh.Vertices.Min(v => v.Position.Value.Y), 3);
        }

        [Fact]
        public void ErrorsAndWarningsReachTheErrorListAndAnErrorLeavesWhenMended()
        {
            editor.CreateProject("shapes");
            var item = editor.AddItem("shapes", Workspaces.Xml(Workspaces.Pattern("box", "p1", 20), Workspaces.Pattern("odd", "p2", 20, y: 100, surfaceType: "pattern_surface_from_the_future")), TimelineTabItemType.Pattern);
            editor.Open(item);
            editor.Update();

            // A block type the models do not know leaves its parent without a surface.
            var warning = Assert.Single(editor.Project.BlockErrors);
            // The warning sits on the set-surface block whose value has the unknown type, not on
            // the unknown block itself.
            Assert.Equal((BlockErrorType.Warning, "p2_surface"), (warning.Type, warning.Block.Id));

            // A degreeChange that is no number gives an error on that surface block.
            editor.Change(FieldChange("p1_square", "degreeChange", "abc"));
            editor.Update();
            // The predicate picks the one error; the earlier warning is still listed beside it.
            var error = Assert.Single(editor.Project.BlockErrors, e => e.Type == BlockErrorType.Error);
            Assert.Equal("p1_square", error.Block.Id);

            // Putting back a number removes the error, and only the warning is left.
            editor.Change(FieldChange("p1_square", "degreeChange", "20"));
            editor.Update();
            Assert.Equal("p2_surface", Assert.Single(editor.Project.BlockErrors).Block.Id);
        }

        [Fact]
        public void BlocksCreatedMovedAndDeletedInTheEditorChangeTheTreeAndACopyPastesBack()
        {
            // Adds the Blockly namespace right after "<block", since blocks from the page carry
            // it: "<block type=…" becomes "<block xmlns=\"…\" type=…".
            static string FromPage(string block) => block.Insert("<block".Length, " xmlns=\"https://developers.google.com/blockly/xml\"");
            editor.CreateProject("shapes");
            var item = editor.AddItem("shapes", Workspaces.Xml(Workspaces.Pattern("first", "p1", 20)), TimelineTabItemType.Pattern);
            editor.Open(item);
            editor.Update();
            var tree = editor.Master.SelectedTree;
            // The opened page has passed the browser version check.
            Assert.True(BProject.BrowserVersionIsValid);

            editor.Change(new { type = "create", blockId = "p2", ids = new[] { "p2" }, xml = FromPage(Workspaces.Pattern("second", "p2", 10, y: 100)) });
            editor.Update();
            // Roots are ordered by position: p1 at y 0 comes before p2 at y 100.
            Assert.Equal(new[] { "p1", "p2" }, tree.RootBlocks.Select(b => b.Id));
            Assert.NotNull(Block<PatternExtrudeProcessVarBlock>("p2").process);

            // Moving p2 to y -100 places it above p1, which reverses the order.
            editor.Change(new { type = "move", blockId = "p2", newCoordinate = "0,-100" });
            editor.Update();
            Assert.Equal(new[] { "p2", "p1" }, tree.RootBlocks.Select(b => b.Id));

            editor.Change(new { type = "delete", blockId = "p1", ids = new[] { "p1" } });
            editor.Update();
            // Deleting p1 also removes its variable, so only "second" is left.
            Assert.Equal(new[] { "second" }, editor.Master.GetVariableNames().Select(v => v.VarName));

            var copied = FromPage(Workspaces.Pattern("second", "p2", 10));
            editor.Navigate("copy", copied);
            // A copy puts the block on the clipboard wrapped in a namespaced xml element.
            Assert.Equal("<xml xmlns=\"https://developers.google.com/blockly/xml\">" + copied + "</xml>", Clipboard.Instance.Text);
            editor.Navigate("paste", "");
            // A paste sends the clipboard text to the page as a pasteXml script call, with each
            // quote escaped as \".
            Assert.Equal("pasteXml(\"" + Clipboard.Instance.Text.Replace("\"", "\\\"") + "\")", EditorHost.Recorder.Scripts.Last());
        }

        [Fact]
        public void ARenameInTheEditorReachesEveryWorkspaceAndTheExportSettings()
        {
            editor.CreateProject("shapes");
            // Three items refer to one name: the pattern "gem", a UV layout of it, and an export
            // setting.
            var pattern = editor.AddItem("gem", Workspaces.Xml(Workspaces.Pattern("gem", "p1", 20, shape: Shape.Diamond)), TimelineTabItemType.Pattern);
            var uv = editor.AddItem("uv", Workspaces.Xml(Workspaces.Uv("gemUV", "u1", "gem", 0)), TimelineTabItemType.UV);
            var export = editor.AddExportItem("export");
            export.ExportInfo.ProcessName = "gem";
            export.ExportInfo.UVName = "gemUV";
            editor.Open(pattern);
            editor.Update();

            // The page renames the variable in the open workspace and reports both names.
            editor.Navigate("rename", JsonConvert.SerializeObject(new[] { "gem", "jewel" }));
            // Update carries the rename beyond the open workspace.
            editor.Update();

            // The XML of the UV workspace, which was never opened, now names the renamed pattern.
            Assert.Contains("<field name=\"patternName\">jewel</field>", uv.TabItems[0].Xml);
            // The UV's pattern block still resolves to the same pattern block after the rename.
            Assert.Same(Block<PatternExtrudeProcessVarBlock>("p1"), Block<UVMaterialPatternBlock>("u1_p").process);
            // The process name follows the rename, and the UV name is left as it was.
            Assert.Equal(("jewel", "gemUV"), (export.ExportInfo.ProcessName, export.ExportInfo.UVName));
        }

        [Fact]
        public void ASelectedPatternIsExtrudedIntoTheModelInTheView()
        {
            editor.CreateProject("shapes");
            var item = editor.AddItem("box", Workspaces.Xml(Workspaces.Pattern("box", "p1", 20)), TimelineTabItemType.Pattern);
            editor.Open(item);
            editor.Select("p1");
            editor.Update();

            // The square starts from nothing at the top of the line and ends 20 down it: a pyramid.
            var mesh = Model.renderMeshes.Single().bMesh;
            // A pyramid has an apex and four base corners, and four side faces; the base stays
            // open.
            Assert.Equal((5, 4), (mesh.Vertices.Count, mesh.Faces.Count));
            Assert.Contains(mesh.Vertices, v => v.Position.Value == Vector3.Zero);
            Assert.Equal(4, mesh.Vertices.Count(v => Math.Abs(v.Position.Value.Y + 20) < 1e-4));
            // Building the model also builds its physics model.
            Assert.NotNull(Model.odeModel);
            Assert.Equal(4, BProject.FaceCount);
        }

        [Fact]
        public void TwoLayersAreComposedAndAnAddedLayerIsMergedWithTheFirst()
        {
            editor.CreateProject("shapes");
            editor.AddItem("gem", Workspaces.Xml(Workspaces.Pattern("gem", "p1", 20, shape: Shape.Diamond)), TimelineTabItemType.Pattern);
            // Three compositions of the diamond: c1 with no boolean operation, c2 joined by add,
            // and c3 with a scale that is not a number.
            var item = editor.AddItem("pair", Workspaces.Xml(Workspaces.Compose("side", "c1", "gem", "none", "xz"), Workspaces.Compose("merged", "c2", "gem", "add", "xz", y: 200), Workspaces.Compose("scaled", "c3", "gem", "none", "xz", y: 400, scaleFactor: "abc")), TimelineTabItemType.Compose);
            editor.Open(item);
            editor.Select("c1");
            editor.Update();

            // Two whole diamonds, the second moved 5 along X and Z.
            var meshes = Model.renderMeshes.Select(Faces).ToList();
            // A diamond is two four-sided pyramids joined at their wide ends, so each layer has 8
            // faces.
            Assert.Equal(new[] { 8, 8 }, meshes.Select(m => m.Count));
            // The offset is 2 + 3 = 5 along X and Z, so the tip at the origin moves to (5,0,5).
            Assert.True(Uses(meshes[1], new Vector3(5, 0, 5)));

            editor.Select("c2");
            editor.Update();

            // Both are cut where they cross, and the corner of each inside the other is gone.
            meshes = Model.renderMeshes.Select(Faces).ToList();
            // Both cut meshes use the crossing point (2.5,-5,2.5).
            Assert.All(meshes, m => Assert.True(Uses(m, new Vector3(2.5f, -5, 2.5f))));
            Assert.False(Uses(meshes[0], new Vector3(5, -10, 5)));
            Assert.False(Uses(meshes[1], new Vector3(0, -10, 0)));
            // The first layer's corner away from the second layer lies outside it and is kept.
            Assert.True(Uses(meshes[0], new Vector3(-5, -10, -5)));

            // A scale that is no number is listed as an error, and its layer is left unscaled.
            editor.Select("c3");
            editor.Update();
            // The error sits on the scale block of c3.
            Assert.Equal("c3_s1", Assert.Single(editor.Project.BlockErrors, e => e.Type == BlockErrorType.Error).Block.Id);
            meshes = Model.renderMeshes.Select(Faces).ToList();
            // With its scale ignored, c3 renders just like c1: two 8-face layers, the second with
            // its tip at (5,0,5).
            Assert.Equal(new[] { 8, 8 }, meshes.Select(m => m.Count));
            Assert.True(Uses(meshes[1], new Vector3(5, 0, 5)));
        }

        [Fact]
        public void AValueBlockMovedToAnotherInputLeavesItsOldParent()
        {
            editor.CreateProject("shapes");
            editor.AddItem("gem", Workspaces.Xml(Workspaces.Pattern("gem", "p1", 20, shape: Shape.Diamond)), TimelineTabItemType.Pattern);
            var item = editor.AddItem("pair", Workspaces.Xml(Workspaces.Compose("side", "c1", "gem", "none", "xz")), TimelineTabItemType.Compose);
            // Update runs here without opening the item. The checks below read the item's tree and
            // its saved XML.
            editor.Update();

            // As the view moves a layer's placement inputs onto a new layer block.
            var manager = new CodeModel.Blockly.Virtual.VirtualBlockManager();
            var workspace = manager.GetWorkspace(item.GetOrCreateTree());
            var offset = new CodeModel.Blockly.Virtual.VirtualBlock(workspace, Block<ComposeLayerBlock>("c1_l1"), null).GetInput("target");
            // The reattach runs inside a committed transaction, moving layer 1's offset block into
            // layer 0's source input.
            manager.CommitTransaction(() => offset.ReAttachToInput(new CodeModel.Blockly.Virtual.VirtualBlock(workspace, Block<ComposeLayerBlock>("c1_l0"), null), "source"));

            // The old parent's target input no longer holds the block.
            Assert.Null(Block<ComposeLayerBlock>("c1_l1").Child("target"));
            // The new parent's value holds the very same block object, not a copy.
            Assert.Same(offset.block, ((BlocklyValue)Block<ComposeLayerBlock>("c1_l0").Child("source")).ActiveBlock);
            // The item's saved XML shows the block under its new input.
            Assert.Contains("<value name=\"source\"><block type=\"transform_offset\" id=\"c1_t1\"", item.TabItems[0].Xml);
        }

        [Fact]
        public void ASelectedUvLayoutGivesTheModelTextureCoordinates()
        {
            // The static flag is set before the project is built.
            BProject.ShowUVMap = true;
            editor.CreateProject("shapes");
            var pattern = editor.AddItem("gem", Workspaces.Xml(Workspaces.Pattern("gem", "p1", 20, shape: Shape.Diamond)), TimelineTabItemType.Pattern);
            var uv = editor.AddItem("uv", Workspaces.Xml(Workspaces.Uv("gemUV", "u1", "gem", 90)), TimelineTabItemType.UV);
            editor.Open(pattern);
            editor.Select("p1");
            editor.Update();
            // The UV layout is selected only after its pattern has been built.
            editor.Open(uv);
            editor.Select("u1");
            editor.Update();

            Assert.NotNull(BProject.UserSelection.UVFlattened);
            var coordinates = Model.renderMeshes.Single().bMesh.Vertices.Select(v => v.TexCoords.Value).ToList();
            // Every texture coordinate lies within the unit square.
            Assert.All(coordinates, c => Assert.InRange(c.X, 0, 1));
            Assert.All(coordinates, c => Assert.InRange(c.Y, 0, 1));
            // More than two distinct coordinates shows the layout did not collapse the faces onto
            // one or two points.
            Assert.True(coordinates.Distinct().Count() > 2);
        }

        [Fact]
        public void APoseAndAClipOfARiggedPatternPlayOnItsModel()
        {
            editor.CreateProject("shapes");
            // Two bone names give a line of three points, with a bone starting at each of the
            // first two.
            editor.AddItem("arm", Workspaces.Xml(Workspaces.Pattern("arm", "p1", 20, shape: Shape.Box, bones: new[] { "shoulder", "elbow" })), TimelineTabItemType.Pattern);
            // The pose turns the elbow 90 degrees about X, and the clip holds that pose for 2
            // seconds.
            var anim = editor.AddItem("anim", Workspaces.Xml(Workspaces.Pose("bent", "a1", "arm", "elbow", 90), Workspaces.Clip("wave", "k1", "bent", 2, y: 100)), TimelineTabItemType.AnimPose);
            editor.Open(anim);
            editor.Select("a1");
            editor.Update();

            var bones = Model.odeModel.OdeType.FlattenedBoneList;
            // ROOT comes first, then the bones in the order the line names them.
            Assert.Equal(new[] { "ROOT", "shoulder", "elbow" }, bones.Select(b => b.Name));
            // Animations are keyed by the item's name, "anim", not by the pose's name.
            var pose = Assert.Single(Model.odeModel.OdeType.Animations["anim"].Poses).Pose;
            var turn = Assert.Single(pose.BoneTransforms);
            // The key 2 is the elbow's index in the flattened bone list.
            Assert.Equal(2, turn.Key);
            // A right-handed 90-degree turn about X takes the Y axis onto Z.
            Assert.True(Vector3.Distance(Vector3.UnitZ, Vector3.TransformNormal(Vector3.UnitY, turn.Value)) < 1e-4f);

            editor.Select("k1");
            editor.Update();

            // Selecting the clip replaces the pose's entry under the same key.
            var clip = Model.odeModel.OdeType.Animations["anim"];
            Assert.Equal(("wave", true), (clip.Name, clip.Loops));
            Assert.Equal(2, Assert.Single(clip.Poses).DurationSecs);
        }

        [Fact]
        public void PhysicsBodiesOnBonesBecomeARagdollAndItsExportData()
        {
            // The static flag is set before the bodies are built.
            BProject.ShowPhysicsBodies = true;
            editor.CreateProject("shapes");
            // A capsule on the shoulder and a box on the elbow, as statements after the extrusion.
            var item = editor.AddItem("arm", Workspaces.Xml(Workspaces.Pattern("arm", "p1", 20, shape: Shape.Box, bones: new[] { "shoulder", "elbow" }, more: new[] { Workspaces.Body("p1_b1", "shoulder", "capsule"), Workspaces.Body("p1_b2", "elbow", "box") })), TimelineTabItemType.Pattern);
            editor.Open(item);
            editor.Select("p1");
            editor.Update();

            Assert.NotNull(Model.Ragdoll);
            Assert.Equal(2, Model.PhysicsBodies.Count);
            // Every body of the model is also in the physics world.
            Assert.Subset(BProject.PhysicsWorld.Entities.ToHashSet(), Model.PhysicsBodies.ToHashSet());

            // Builds the export data through the linked model context and converts each body to
            // its Unity class, in statement order.
            var exported = BProject.UserSelection.rootLayer.CreateLinkedModelContext().AllModels.Single().PhysicsBodies.Select(b => b.ToUnityClass()).ToList();
            var capsule = Assert.IsType<CapsuleRagdollBone>(exported[0]);
            // The shoulder is the first bone below ROOT, so it is exported with no parent bone
            // name.
            Assert.Equal(("shoulder", null), (capsule.BoneName, capsule.ParentBoneName));
            Assert.Equal(0.1f, capsule.Height, 4);
            var box = Assert.IsType<BoxRagdollBone>(exported[1]);
            // The elbow's parent is the shoulder.
            Assert.Equal(("elbow", "shoulder"), (box.BoneName, box.ParentBoneName));
            Assert.Equal(-0.05f, box.Center.Y, 4);
        }

        [Fact]
        public void ExportSettingsAreSavedWithTheProjectAndResolvedBesideIt()
        {
            var file = editor.CreateProject("shapes");
            editor.AddItem("gem", Workspaces.Xml(Workspaces.Pattern("gem", "p1", 20)), TimelineTabItemType.Pattern);
            var export = editor.AddExportItem("export");
            export.ExportInfo.ProcessName = "gem";
            export.ExportInfo.Format = ExportItemFormat.OBJ;
            export.ExportInfo.PolyFormat = ExportPolyFormat.Triangles;
            export.ExportInfo.DeselectedAnimationNames.Add("wave");
            // The export item is saved first, then the project.
            export.Save(true);
            editor.Project.Save(false);

            editor.OpenProject(file);
            var loaded = Assert.Single(editor.Project.project.Root.Children.OfType<ExportItem>());
            // The master maps the loaded item's tree back to that same item.
            Assert.Same(loaded, editor.Master.GetItemFor(loaded.Tree));
            var info = loaded.ExportInfo;
            Assert.Equal(("gem", ExportItemFormat.OBJ, ExportPolyFormat.Triangles), (info.ProcessName, info.Format, info.PolyFormat));
            Assert.Equal(new[] { "wave" }, info.DeselectedAnimationNames);
            // The export path is an Export folder beside the project file, then the project name:
            // for a project in folder D, D/Export/shapes.
            Assert.Equal(Path.Combine(Path.GetDirectoryName(file), "Export", "shapes"), info.GetFullFilepath());
        }
    }
}
