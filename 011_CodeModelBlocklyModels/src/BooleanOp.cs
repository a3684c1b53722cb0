/*
 * Names the boolean operations None, Add, Subtract and Combine; IComposeGetLayer.GetBooleanOp
 * returns one of them.
 */
using CodeModel.Blockly.Models._3d;
using Newtonsoft.Json;
using CodeModel;
using CodeModel.Blockly.Models.Compose;

namespace CodeModel.Blockly.Models
{
  public enum BooleanOp
  {
    None,
    Add,
    Subtract,
    Combine,
  }
}
