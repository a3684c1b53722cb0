/*
 * Runs one print request from start to end. Print may first save the serialized request to disk,
 * then asks the printer factory for a printer and initializes it; if that fails it returns an
 * already completed PrinterNotAvailable result. On success the returned attempt carries a task
 * that passes the job data through a modifier straight into the printer's PrintBuffer and then
 * calls Finish. When that task ends, whatever the outcome, the modifier and the printer are
 * released to their factories.
 */
using System.IO;
using System.Threading.Tasks;
using NLog;
using Common;
using Configuration;
using Contracts;
using Services;

namespace JobDeliverer
{
    public class JobDeliverer : IJobDeliverer
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IJobModifierFactory modifierFactory;
        private readonly IJobPrinterFactory printerFactory;
        private readonly IDeliveryConfiguration deliveryConfiguration;
        private readonly IIndentedSerializer serializer;

        public JobDeliverer(
            IJobModifierFactory modifierFactory,
            IJobPrinterFactory printerFactory,
            IDeliveryConfiguration deliveryConfiguration,
            IIndentedSerializer serializer)
        {
            this.modifierFactory = modifierFactory;
            this.printerFactory = printerFactory;
            this.deliveryConfiguration = deliveryConfiguration;
            this.serializer = serializer;
        }

        public PrintAttempt Print(PrintRequest request, Job job)
        {
            if (deliveryConfiguration.SaveTickets)
            {
                // Saving is best effort: any failure is only logged at debug level and printing
                // goes on.
                SaveRequest(request, job);
            }

            var jobPrinter = printerFactory.Create(request);
            var printerInitialized = jobPrinter.Initialize(request);
            if (printerInitialized.Success)
                return new PrintAttempt(true, Print(request, job, jobPrinter));

            return new PrintAttempt(false, 
                Task.FromResult(new PrintResult(request.RequestId, request.PrintJob.JobGuid, ResultCode.PrinterNotAvailable, $"Printer was not initiated correctly. {printerInitialized.ErrorMessage}", PrintReport.FromRequest(request))));
        }

        private void SaveRequest(PrintRequest request, Job job)
        {
            try
            {
                var requestStr = serializer.SerializeIndented(request);
                if (!Directory.Exists(deliveryConfiguration.PrintedJobPath))
                {
                    Directory.CreateDirectory(deliveryConfiguration.PrintedJobPath);
                }
                // The file is named after the job's Info.Id with a .printRequest extension inside
                // PrintedJobPath, which is created on first use; an existing file of that name is
                // overwritten.
                File.WriteAllBytes(Path.Combine(deliveryConfiguration.PrintedJobPath, $"{job.Info.Id}.printRequest"), requestStr);
            }
            catch (System.Exception ex)
            {
                logger.Debug(ex, $"Problem with saving print request [{request}]");
            }
        }

        private async Task<PrintResult> Print(PrintRequest request, Job job, IJobPrinter jobPrinter)
        {
            var jobId = request.PrintJob.JobGuid;
            logger.Info($"Printing of job started, jobId=[{jobId}], jobStatus=[printing], {Performance.LogInfo()}.");

            // Job info is applied before the modifier is created, so the factory and the modifier
            // see the updated request.
            request.PrintJob.Apply(job.Info);
            var modifier = modifierFactory.Create(request, job);

            try
            {
                // Each chunk the modifier produces goes straight to the printer through
                // PrintBuffer; ConfigureAwait(false) lets the rest run on any thread pool thread.
                await modifier.Modify(request, job.Data, jobPrinter.PrintBuffer).ConfigureAwait(false);

                logger.Info($"Job was printed completely, jobId=[{jobId}], jobStatus=[printed], {Performance.LogInfo()}.");
                // Finish decides between Success and Failure, and its error message is reported as
                // it is, empty on success.
                var printerCompleted = jobPrinter.Finish();
                return new PrintResult(request.RequestId, jobId,
                    printerCompleted.Success
                        ? ResultCode.Success
                        : ResultCode.Failure,
                    printerCompleted.ErrorMessage,
                    PrintReport.FromRequest(request));
            }
            catch (System.Exception ex)
            {
                logger.ErrorWithDump(ex, $"Failed to print job [{jobId}].", deliveryConfiguration.DumpMemoryOnCrash);
                // Finish is still called to close the connection or request; its result is ignored
                // because the exception message is reported instead.
                jobPrinter.Finish();
                return new PrintResult(request.RequestId, jobId, ResultCode.Failure, ex.Message, PrintReport.FromRequest(request));
            }
            finally
            {
                // Runs on success and failure alike; the modifier is disposed before it goes back
                // to its factory.
                modifier.Dispose();
                modifierFactory.Release(modifier);
                printerFactory.Release(jobPrinter);
            }
        }
    }
}
