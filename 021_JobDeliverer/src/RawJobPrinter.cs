/*
 * Delivers a job by writing its bytes over a plain TCP connection to the printer's host and port.
 * Initialize opens the socket, with a linger timeout if one is configured, and wraps it in a
 * NetworkStream with a write timeout. PrintBuffer writes each chunk and then drains anything the
 * printer has sent back, logging it decoded with the printer's job encoding. Finish closes the
 * stream and the socket, always reports success, and can be called again because it sets each
 * field to null after closing it.
 */
using System;
using System.Net.Sockets;
using System.Text;
using NLog;

namespace JobDeliverer
{
    public class RawJobPrinter : IJobPrinter
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly Configuration.IDeliveryConfiguration deliveryConfiguration;
        private Socket printerConnection;
        private NetworkStream printerData;
        /// <summary>
        /// Sized once from BufferSize and reused for every read of printer replies.
        /// </summary>
        private readonly byte[] readBuffer;
        private Encoding jobEncoding;

        public RawJobPrinter(Configuration.IDeliveryConfiguration deliveryConfiguration)
        {
            this.deliveryConfiguration = deliveryConfiguration;
            readBuffer = new byte[deliveryConfiguration.BufferSize];
        }

        public PrinterActionResult Initialize(Contracts.PrintRequest request)
        {
            logger.Info($"Printing job [{request.PrintJob.JobGuid}] at printer [{request.Printer}].");
            printerConnection = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            // Linger makes Close wait up to this many seconds for unsent data to go out; zero or
            // less keeps the socket default.
            if (deliveryConfiguration.RawPrinterConnectionLingerTimeout > 0)
            {
                logger.Debug($"Linger timeout set for Raw printing to [{deliveryConfiguration.RawPrinterConnectionLingerTimeout} s]");
                printerConnection.LingerState = new LingerOption(true, deliveryConfiguration.RawPrinterConnectionLingerTimeout);
            }
            try
            {
                printerConnection.Connect(request.Printer.HostName, request.Printer.Port);
            }
            catch (SocketException ex)
            {
                logger.Error(ex, $"Unable to connect to printer {request.Printer.HostName}.");
                // A failed connect gives a failure with an empty message, which JobDeliverer
                // appends to its PrinterNotAvailable text.
                return new PrinterActionResult(false);
            }

            // Only the write timeout is set; reads happen only when DataAvailable reports bytes
            // waiting.
            printerData = new NetworkStream(printerConnection)
            {
                WriteTimeout = deliveryConfiguration.RawPrinterConnectionTimeout
            };

            jobEncoding = request.Printer.JobEncoding;
            return new PrinterActionResult();
        }

        public void PrintBuffer(byte[] buffer)
        {
            printerData.Write(buffer, 0, buffer.Length);
            ReadIncomingDataIfAvailable();
        }

        private void ReadIncomingDataIfAvailable()
        {
            // The loop reads only while bytes are already waiting, so it does not block on a
            // printer that sends nothing.
            while (printerData.CanRead && printerData.DataAvailable)
            {
                var read = printerData.Read(readBuffer, 0, deliveryConfiguration.BufferSize);
                logger.Debug($"Data read when printing [{jobEncoding.GetString(readBuffer, 0, read).Trim()}].");
            }
        }

        public PrinterActionResult Finish()
        {
            if (printerData != null)
            {
                printerData.Close();
                printerData = null;
            }
            if (printerConnection != null)
            {
                printerConnection.Close();
                printerConnection = null;
                logger.Debug("Closed connection to printer.");
            }

            return new PrinterActionResult();
        }
    }
}
