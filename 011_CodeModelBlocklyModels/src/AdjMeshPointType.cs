/*
 * Classifies a mesh point relative to a hole: outside it, inside it, or on its border.
 */
using SandboxLib.MathSpace;
using CodeModel.Blockly.Models.Compose;
using Microsoft.Xna.Framework;
using Sandbox.Visualisation;

namespace CodeModel.Blockly.Models
{
  public enum AdjMeshPointType
  {
    OutsideHole,
    InsideHole,
    IsHoleBorder
  }
}
