/*
 * Outcome of one print request: request id, job GUID, a ResultCode, free-form result data and a
 * PrintReport that may be null.
 */
using System;

namespace Contracts
{
    public class PrintResult    //Immutable
    {
        public readonly string RequestId;
        public readonly Guid JobGuid;
        public readonly ResultCode ResultCode;
        public readonly string ResultData;
        public readonly PrintReport PrintReport;

        public PrintResult(string requestId, Guid jobGuid, ResultCode resultCode, string resultData, PrintReport printReport)
        {
            RequestId = requestId;
            JobGuid = jobGuid;
            ResultCode = resultCode;
            ResultData = resultData;
            PrintReport = printReport;
        }

        /// <summary>
        /// RequestId is not included in the text, and a null PrintReport prints as empty brackets.
        /// </summary>
        public override string ToString() => $"JobGuid=[{JobGuid}], ResultCode=[{ResultCode}], ResultData=[{ResultData}], PrintReport=[{PrintReport}]";
    }

    /// <summary>
    /// Success is 0, so a default ResultCode reads as Success.
    /// </summary>
    public enum ResultCode
    {
        Success,
        PrinterNotAvailable,
        Failure
    }
}
