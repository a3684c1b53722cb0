/*
 * Bit flags selecting axes: X=1, Y=2, Z=4, so All = 8-1 = 7 sets all three.
 */
using System;

namespace CodeModel.Blockly.Models._3d
{
  [Flags]
  public enum AxisMode
  {
    None, X = 1, Y = 2, Z = 4, All = 8-1
  }
}
