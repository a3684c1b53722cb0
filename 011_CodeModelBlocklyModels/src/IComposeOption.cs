/*
 * Writes an option's settings into the passed ComposeOptions, which is changed in place, and
 * exposes a right-hand option through GetRHS.
 */
namespace CodeModel.Blockly.Models
{
  public interface IComposeOption
  {
    void UpdateOptions(ComposeOptions mut_options);
    IComposeOption GetRHS();
  }
}
