/*
 * Lets a block produce a RouteCurve for a given PatternRunContext.
 */
namespace CodeModel.Blockly.Models
{
  public interface IHasCurve
  {
    RouteCurve GetCurve(PatternRunContext context);
  }
}
