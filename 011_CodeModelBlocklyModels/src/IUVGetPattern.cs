/*
 * Adds LSCM flatten steps for a pattern to the UV layout steps container, returning a list of
 * those steps, and reports the pattern's name.
 */
using System.Collections.Generic;

namespace CodeModel.Blockly.Models
{
  public interface IUVGetPattern
  {
    List<LSCMFlattenMeshStep> AddFlattenStepsToState(UVLayoutExecutionStepsContainer state, string islandNamesPrefix, CodeModel.Blockly.Models.Compose.ComposeRuntimeLayer rootLayer, bool inReuseMode);

    string GetName();
  }
}
