/*
 * The top-level adjacency mesh for a pattern instance. It keeps that instance and hands the
 * instance's pattern to the AdjMesh base constructor.
 */
using SandboxLib;
using SandboxLib.MathSpace;

using BEPUphysics;

using BEPUutilities;


using CodeModel._2_0;
using CodeModel.Blockly.Models.Splines;
using CodeModel.Blockly.Models.Blocks;

using Ode.Model;
using SandboxLib.Cache;
using Sandbox.Visualisation;
using Microsoft.Xna.Framework;
using System.Collections.Immutable;

namespace CodeModel.Blockly.Models {
    public class AdjRootMesh : AdjMesh {
        public readonly PatternInstance patternInstance;

        public AdjRootMesh(PatternInstance patternInstance) : base(patternInstance.pattern) {
            this.patternInstance = patternInstance;
        }

    }
}
