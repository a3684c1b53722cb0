using System.Collections.Generic;
using CodeModel_XNA.MathNets.Numerics;
using CodeModel_XNA.MathNets.Numerics.LinearAlgebra;
using CodeModel_XNA;
using CodeModel_XNA.CG;

namespace CodeModel.Blockly.Models
{
  public interface IUVOperationBlock
  {
    /// <summary>
    /// processed records the layout blocks already handled. Passing the same set through a run lets
    /// blocks be skipped when reached again.
    /// </summary>
    void Execute(UVLayoutExecutionStepsContainer state, string islandNamesPrefix, CodeModel.Blockly.Models.Compose.ComposeRuntimeLayer rootLayer, bool inReuseMode, HashSet<UVLayoutBlock> processed);
  }
}
