/*
 * Creates a modifier for each request and job, and takes it back through Release.
 */
using Contracts;

namespace JobDeliverer
{
    public interface IJobModifierFactory
    {
        IJobModifier Create(PrintRequest request, Job job);
        void Release(IJobModifier component);
    }
}
