/*
 * Defines export file formats (OBJ, FBX, FBX_ASCII), the export item version, and n-gon, quad or
 * triangle polygon output.
 */
namespace CodeModel.Blockly.Models
{
  public enum ExportItemFormat
  {
    OBJ,
    FBX,
    FBX_ASCII,
  }

  public enum ExportItemVersion
  {
    _1,
  }

  public enum ExportPolyFormat
  {
    NGons,
    Quads,
    Triangles,
  }
}
