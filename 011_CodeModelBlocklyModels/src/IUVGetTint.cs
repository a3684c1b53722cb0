/*
 * Supplies a tint as an XNA Color through Get.
 */
using Microsoft.Xna.Framework;

namespace CodeModel.Blockly.Models
{
  public interface IUVGetTint
  {
    Color Get();
  }

}
