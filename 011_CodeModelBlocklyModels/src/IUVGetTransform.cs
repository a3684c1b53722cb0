/*
 * Supplies a UV transform as an XNA Matrix.
 */
using Microsoft.Xna.Framework;

namespace CodeModel.Blockly.Models
{
  public interface IUVGetTransform
  {
    Matrix GetTransform();
  }
}
