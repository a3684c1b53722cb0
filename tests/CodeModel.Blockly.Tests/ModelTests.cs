using System;
using System.Linq;
using CodeModel.Blockly.Models;
using CodeModel.Blockly.Models.Blocks;
using Microsoft.Xna.Framework;
using SandboxLib.MathSpace;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CodeModel.Blockly.Tests
{
    public class ModelTests
    {
        public ModelTests()
        {
            // The editor's UI dispatch, run inline; no 3D view, so no GPU buffers or contour lines.
            new BProject { UIDispatchAction = a => a(), UIDispatchActionAndWait = a => a(), UIDispatchStatus = _ => { } };
            BProject.ShowContours = false;
            BProject.ShowUVSeams = false;
        }

        [Fact]
        public void APatternWorkspaceIsParsedAndEvaluatedIntoAMesh()
        {
            var tree = new BlocklyTree(Workspaces.Xml(Workspaces.Pattern("box", "p1", 20)));
            Assert.True(tree.Update(out _));
            Assert.Empty(BProject.Instance.BlockErrors);

            // The square profile starts from nothing (the scale follows the position curve, which
            // starts at the origin) and ends 20 down the curve: a pyramid.
            var pattern = Assert.IsType<PatternExtrudeProcessVarBlock>(tree.RootBlocks.Single());
            var layer = pattern.process.Run();
            layer.CreateBModel(SRTMatrix.Identity, new ComposeOptions(), false, false, null);
            var mesh = layer.Meshes.Single();
            Assert.Equal(5, mesh.Vertices.Count);
            Assert.Equal(4, mesh.Faces.Count);
            Assert.Contains(mesh.Vertices, v => v.Position.Value == Vector3.Zero);
            Assert.Equal(4, mesh.Vertices.Count(v => Math.Abs(v.Position.Value.Y + 20) < 1e-4));
        }

        [Fact]
        public void ABlockOfAnUnknownTypeLeavesItsParentAWarningInTheErrorList()
        {
            var tree = new BlocklyTree(Workspaces.Xml(Workspaces.Pattern("box", "p1", 20, surfaceType: "pattern_surface_from_the_future")));
            Assert.True(tree.Update(out _));

            var error = Assert.Single(BProject.Instance.BlockErrors);
            Assert.Equal(BlockErrorType.Warning, error.Type);
            Assert.Equal("p1_surface", error.Block.Id);
        }
    }
}
