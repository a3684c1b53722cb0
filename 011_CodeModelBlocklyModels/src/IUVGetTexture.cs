/*
 * Supplies the BakeTextureInfo of a texture block through Get.
 */
namespace CodeModel.Blockly.Models
{
  public interface IUVGetTexture
  {
    BakeTextureInfo Get();
  }

}
