/*
 * Sends one job to a printer: Initialize first, then PrintBuffer calls, then Finish.
 */
using Contracts;

namespace JobDeliverer
{
    public interface IJobPrinter
    {
        PrinterActionResult Initialize(PrintRequest request);
        void PrintBuffer(byte[] buffer);
        PrinterActionResult Finish();
    }
}
