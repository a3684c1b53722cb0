/*
 * Creates a job printer for a request and takes it back through Release.
 */
using Contracts;

namespace JobDeliverer
{
    public interface IJobPrinterFactory
    {
        IJobPrinter Create(PrintRequest request);
        void Release(IJobPrinter component);
    }
}
