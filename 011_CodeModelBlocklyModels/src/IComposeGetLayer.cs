/*
 * Supplies a compose layer's block, its tag name and the BooleanOp attached to it, so the three
 * can be read through one interface.
 */
using SandboxLib.MathSpace;
using CodeModel.Blockly.Models.Compose;
using Microsoft.Xna.Framework;
using Sandbox.Visualisation;
using SandboxLib.Renderers;

namespace CodeModel.Blockly.Models
{
  public interface IComposeGetLayer
  {
    BlocklyBlock GetBlock();
    string GetTagName();
    BooleanOp GetBooleanOp();
  }
}
