/*
 * Lists four error kinds: NaN, invalid usage command, pattern not found and invalid colour.
 */
using CodeModel.Blockly.Models._3d;
using Newtonsoft.Json;
using Ode.Animation;

namespace CodeModel.Blockly.Models
{
  public enum ErrorType
  {
    NaN,
    InvalidUsageCommand,
    PatternNotFound,
    InvalidColour,
  }
}
