/*
 * Delivers a job to a printer over IPP on HTTP using two requests. Initialize first posts a
 * Get-Printer-Attributes query and stops unless the reply is HTTP 200 with a known, non-stopped
 * printer-state; it then opens a chunked POST for Print-Job and writes the IPP header into its
 * request stream. PrintBuffer appends document bytes to that open stream, and Finish closes it,
 * reads the printer's IPP reply and turns its status into a PrinterActionResult. The web request,
 * the stream and the job id are instance state, so an instance handles one job at a time and the
 * calls must come in that order.
 */
using System;
using System.IO;
using System.Net;
using IppConverter;
using IppConverter.Exceptions;
using IppCore.Core;
using IppCore.Printers.Enums;
using JobDeliverer.Ipp;
using NLog;
using NLog.Targets.Wrappers;

namespace JobDeliverer
{
    /// <summary>
    /// Outcome of a printer step; the defaults mean success with an empty message, so a failure
    /// must pass false explicitly.
    /// </summary>
    public class PrinterActionResult
    {
        public readonly bool Success;
        public readonly string ErrorMessage;

        public PrinterActionResult(bool success = true, string errorMessage = "")
        {
            Success = success;
            ErrorMessage = errorMessage;
        }
    }

    public class IppJobPrinter : IJobPrinter
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly Configuration.IDeliveryConfiguration deliveryConfiguration;
        private const string documentMimeType = "application/octet-stream";
        protected const string defaultIppQueue = "ipp/print";
        
        /// <summary>
        /// Print-Job request opened by Initialize; Finish reads its response.
        /// </summary>
        private HttpWebRequest printWebRequest;
        /// <summary>
        /// Request body that stays open from Initialize to Finish, receiving the IPP header and
        /// then every PrintBuffer chunk.
        /// </summary>
        private Stream sendingDocumentStream;
        private Guid jobGuid;

        /// <summary>
        /// Scheme used when building URIs and when recognising a queue that is already a full URI;
        /// a derived class overrides it.
        /// </summary>
        protected virtual string TransportProtocol => "http";

        public IppJobPrinter(Configuration.IDeliveryConfiguration deliveryConfiguration)
        {
            this.deliveryConfiguration = deliveryConfiguration;
        }

        public PrinterActionResult Initialize(Contracts.PrintRequest request)
        {
            jobGuid = request.PrintJob.JobGuid;
            logger.Info($"Printing job [{jobGuid}] at printer [{request.Printer}]. Sending over IPP.");
            var printerUri = GetPrinterUri(request.Printer.HostName, request.Printer.Port, request.Printer.PrintQueue);

            try
            {
                // Exceptions from the status query, including a WebException that GetResponse
                // raises for an error HTTP status, land in the catch below and become a failed
                // result.
                var printerState = IsPrinterReady(printerUri);
                if (!printerState.Success)
                    return printerState;

                printWebRequest = CreateWebRequest(printerUri);

                // The stream is left open on purpose: PrintBuffer writes the document after this
                // header and Finish closes it.
                sendingDocumentStream = printWebRequest.GetRequestStream();
                var message = PrintJobOperation.CreateIppMessage(printerUri, request.User.UserName, request.PrintJob.JobTitle, documentMimeType, deliveryConfiguration.IppVersion);
                message.Serialize(sendingDocumentStream);

                return new PrinterActionResult();
            }
            catch (Exception ex)
            {
                logger.ErrorWithDump(ex, $"Unable to verify availability of printer with uri [{printerUri}]. Job [{jobGuid}].",
                    deliveryConfiguration.DumpMemoryOnCrash);
                return new PrinterActionResult(false, $"Unable to verify availability of printer with uri [{printerUri}].");
            }
        }

        private string GetPrinterUri(string hostName, int port, string ippQueue)
        {
            if (ippQueue != null && ippQueue.StartsWith(TransportProtocol + ":"))
                return ippQueue;

            return $"{TransportProtocol}://{hostName}:{port}/{ippQueue ?? defaultIppQueue}";
        }

        private PrinterActionResult IsPrinterReady(string printerUri)
        {
            var request = CreateWebRequest(printerUri);
            var message = PrinterStateOperation.CreateIppMessage(printerUri, deliveryConfiguration.IppVersion);
            using (var requestStream = request.GetRequestStream())
            {
                message.Serialize(requestStream);
            }

            var response = (HttpWebResponse)request.GetResponse();
            return IsSuccessfullResponse(response);
        }

        private PrinterActionResult IsSuccessfullResponse(HttpWebResponse response)
        {
            if (response.StatusCode != HttpStatusCode.OK)
            {
                logger.Error($"Printer returned not successfull Http code [{response.StatusCode}], uri [{response.ResponseUri.AbsoluteUri}].");
                return new PrinterActionResult(false, $"Printer returned not successfull Http code [{response.StatusCode}].");
            }

            IppMessage ippMessage;
            using (var responseStream = response.GetResponseStream())
            {
                ippMessage = IppMessage.Parse(responseStream, true);
            }

            var state = PrinterStateOperation.ParsePrinterState(ippMessage);
            // Null means the state was missing or unrecognised; Stopped is the only known state
            // that is refused.
            if (state == null || state == PrinterState.Stopped)
                return new PrinterActionResult(false, $"Printer is not able to receive job. Printer state [{state}].");

            return new PrinterActionResult();
        }

        protected virtual HttpWebRequest CreateWebRequest(string printerUri)
        {
            var create = (HttpWebRequest)WebRequest.Create(printerUri);
            create.Method = "POST";
            create.ContentType = "application/ipp";
            // Chunked transfer lets the body be sent without knowing its length in advance, so the
            // document can go out buffer by buffer; Timeout is in milliseconds.
            create.SendChunked = true;
            create.Timeout = deliveryConfiguration.IppPrinterConnectionTimeout;
            return create;
        }

        /// <summary>
        /// Requires a successful Initialize, which opened the stream this writes to.
        /// </summary>
        public void PrintBuffer(byte[] buffer)
        {
            sendingDocumentStream.Write(buffer, 0, buffer.Length);
        }

        public PrinterActionResult Finish()
        {
            // The request body must be closed before GetResponse so that the last chunk is sent
            // and the printer can reply.
            sendingDocumentStream.Dispose();
            HttpWebResponse response = null;
            try
            {
                response = (HttpWebResponse)printWebRequest.GetResponse();

                var message = IppMessage.Parse(response.GetResponseStream(), true);
                // HTTP success alone is not enough; only the IPP status successful-ok counts as
                // delivered.
                return message.StatusCode == StatusCode.SuccessfulOk
                    ? new PrinterActionResult()
                    : new PrinterActionResult(false, $"Unable to deliver job to the printer. Printer returned IPP status [{message.StatusCode}]. Job [{jobGuid}].");
            }
            catch (WebException ex)
            {
                logger.Error(ex, $"Job could not be delivered to the printer. Unable to communicate with printer via uri [{printWebRequest.Address.AbsoluteUri}]. Job [{jobGuid}].");
            }
            catch (IppConverterException ex)
            {
                logger.Error(ex, $"Printer did not return valid IPP response message. HTTP status code {response?.StatusCode}. Job [{jobGuid}].");
            }
            finally
            {
                response?.Dispose();
            }
            // Reached only after a WebException or an IppConverterException has been logged; any
            // other exception goes on to the caller.
            return new PrinterActionResult(false, $"Unable to deliver job to the printer. Job [{jobGuid}].");
        }
    }
}
