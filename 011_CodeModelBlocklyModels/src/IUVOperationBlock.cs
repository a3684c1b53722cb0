/*
 * Executes a UV layout operation against the shared steps container, given a name prefix, root
 * layer, reuse flag and a set of already processed UVLayoutBlock instances.
 */
using System.Collections.Generic;

namespace CodeModel.Blockly.Models
{
  public interface IUVOperationBlock
  {
    void Execute(UVLayoutExecutionStepsContainer state, string islandNamesPrefix, CodeModel.Blockly.Models.Compose.ComposeRuntimeLayer rootLayer, bool inReuseMode, HashSet<UVLayoutBlock> processed);
  }
}
