/*
 * Contract for ragdoll templates that position bones and entities on a given ODEModelInstance.
 */
using Ode.Model;

namespace CodeModel.Blockly.Models
{
    public interface IRagdollTemplate
    {
        void SetBonesPositions(ODEModelInstance model);
        void SetEntitiesPositions(ODEModelInstance model);
    }
}
