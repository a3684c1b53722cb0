/*
 * Pairs a user name with the finishing options used on a job; FromRequest derives one from a
 * PrintRequest.
 */
using Contracts;

namespace Contracts
{
    public class PrintReport
    {
        public readonly string UserName;
        public readonly FinishingOptions FinishingOptions;

        public PrintReport(string userName, FinishingOptions finishingOptions)
        {
            UserName = userName;
            FinishingOptions = finishingOptions;
        }

        //Returns null if the OfflineAccounting is false or is 3D job.
        public static PrintReport FromRequest(PrintRequest request)
        {
            // The printer check runs first, so request and its Printer must be non-null. A 3D
            // request yields null even on a printer with offline accounting.
            if (!request.Printer.OfflineAccounting || request is PrintRequest3D)
            {
                return null;
            }

            // Copies only the user name and finishing options, so User and PrintJob must be set.
            return new PrintReport(request.User.UserName, request.PrintJob.FinishingOptions);
        }
    }
}
