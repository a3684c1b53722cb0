/*
 * Passes a job's data stream through a transformation, handing each output chunk to a callback.
 */
using System;
using System.Threading.Tasks;
using Contracts;

namespace JobDeliverer
{
    public interface IJobModifier : IDisposable
    {
        Task Modify(PrintRequest request, System.IO.Stream jobData, Action<byte[]> writeOutput);
    }
}
