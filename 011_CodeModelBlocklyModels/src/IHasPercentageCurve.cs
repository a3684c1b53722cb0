/*
 * Lets a block produce BlendCurveData for a given PatternRunContext.
 */
namespace CodeModel.Blockly.Models
{
  public interface IHasPercentageCurve
  {
    BlendCurveData GetBlendCurveData(PatternRunContext context);
  }
}
