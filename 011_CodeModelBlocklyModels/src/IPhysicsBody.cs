/*
 * Adds a physics body to a ModelRigBone using the given PatternRunContext.
 */
namespace CodeModel.Blockly.Models
{
  public interface IPhysicsBody
  {
    void AddPhysicsBody(ModelRigBone bone, PatternRunContext context);
  }
}
