/*
 * Lists project format versions, of which _1 is the only member.
 */
using SandboxLib.MathSpace;
using Newtonsoft.Json;
using CodeModel.Blockly.Models._3d;

namespace CodeModel.Blockly.Models
{
  public enum BlocklyProjectVersion
  {
    _1,
  }
}
