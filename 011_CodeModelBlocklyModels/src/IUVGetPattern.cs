using System.Collections.Generic;
using CodeModel_XNA.MathNets.Numerics;
using CodeModel_XNA.MathNets.Numerics.LinearAlgebra;
using CodeModel_XNA;
using CodeModel_XNA.CG;

namespace CodeModel.Blockly.Models
{
  public interface IUVGetPattern
  {
    /// <summary>
    /// Returns the flatten steps it added to state. inReuseMode and the island name prefix must
    /// match what Execute receives.
    /// </summary>
    List<LSCMFlattenMeshStep> AddFlattenStepsToState(UVLayoutExecutionStepsContainer state, string islandNamesPrefix, CodeModel.Blockly.Models.Compose.ComposeRuntimeLayer rootLayer, bool inReuseMode);

    string GetName();
  }
}
