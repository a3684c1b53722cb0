/*
 * Supplies a specular intensity as a float and a tint as an XNA Color.
 */
using Microsoft.Xna.Framework;

namespace CodeModel.Blockly.Models
{
  public interface IUVGetSpecular
  {
    float GetIntensity();
    Color GetTint();
  }

}
