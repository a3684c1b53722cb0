/*
 * Bit flags for spline points; None is zero and IsSingularity has the value 1.
 */
using Sandbox.Visualisation;
using SandboxLib.MathSpace;
using System;
using SandboxLib.Cache;

namespace CodeModel.Blockly.Models.Splines
{
  [Flags]
  public enum SplinePointFlags
  {
    None = 0,
    IsSingularity = 1,
  }
}
