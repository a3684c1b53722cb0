/*
 * Chooses between distributed and uniform sampling.
 */
namespace CodeModel.Blockly.Models
{
  public enum SampleType
  {
    Distributed,
    Uniform,
  }
}
