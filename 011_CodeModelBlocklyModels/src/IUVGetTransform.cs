using CodeModel_XNA.MathNets.Numerics;
using CodeModel_XNA.MathNets.Numerics.LinearAlgebra;
using Microsoft.Xna.Framework;

namespace CodeModel.Blockly.Models
{
  public interface IUVGetTransform
  {
    /// <summary>
    /// The UV transform is returned as an XNA Matrix.
    /// </summary>
    Matrix GetTransform();
  }
}
