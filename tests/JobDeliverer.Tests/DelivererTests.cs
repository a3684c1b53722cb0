/*
 * Sends a small PJL-wrapped PostScript job through the job deliverer resolved from Delivery's
 * container, then checks what reaches a loopback printer. The printer is a raw TCP listener, a
 * port with no listener, or IppPrinter, an HttpListener that decodes IPP requests with its own
 * byte parser and records them for the assertions. Each test gets a new Delivery, which is
 * disposed after the test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Contracts;
using Services;
using Xunit;

namespace JobDeliverer.Tests
{
    public class DelivererTests : IDisposable
    {
        /// <summary>
        /// A PJL job wrapping one PostScript page. The printers must receive exactly this text, so
        /// the deliverer has to pass it through unchanged.
        /// </summary>
        const string Job = "\u001b%-12345X@PJL JOB\n@PJL ENTER LANGUAGE=POSTSCRIPT\n%!PS\nshowpage\n\u001b%-12345X@PJL EOJ\n";
        readonly Delivery delivery = new Delivery();

        public void Dispose() => delivery.Dispose();

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Resolves the deliverer afresh for each call and hands it the job marked as PJL and
        /// PostScript.
        /// </summary>
        PrintAttempt Print(PrintRequest request) =>
            delivery.Container.Resolve<Services.IJobDeliverer>().Print(request, Delivery.Job(Job, JobLanguage.Pjl, JobLanguage.PostScript));

        [Fact]
        public async Task RawJobBytesArriveAtThePrinterPort()
        {
            var printer = new TcpListener(IPAddress.Loopback, 0);
            printer.Start();
            // Accepts a single connection and reads until the deliverer closes it, so `receiving`
            // completes only once the whole job has been sent.
            var receiving = Task.Run(async () =>
            {
                using (var client = await printer.AcceptTcpClientAsync())
                using (var reader = new StreamReader(client.GetStream()))
                    return await reader.ReadToEndAsync();
            });

            var attempt = Print(Delivery.Request(PrinterVendor.Unknown, DeliveryMethod.Raw, ((IPEndPoint)printer.LocalEndpoint).Port));

            Assert.True(attempt.IsPrinterAvailable);
            Assert.Equal(ResultCode.Success, (await attempt.Printing).ResultCode);
            Assert.Equal(Job, await receiving);
            printer.Stop();
        }

        [Fact]
        public async Task PrinterThatRefusesTheConnectionIsReportedNotAvailable()
        {
            // FreePort releases its port, so nothing listens there and the connection is refused
            // for both raw and IPP delivery.
            foreach (var method in new[] { DeliveryMethod.Raw, DeliveryMethod.Ipp })
            {
                var attempt = Print(Delivery.Request(PrinterVendor.Unknown, method, FreePort()));
                Assert.False(attempt.IsPrinterAvailable);
                Assert.Equal(ResultCode.PrinterNotAvailable, (await attempt.Printing).ResultCode);
            }
        }

        [Theory]
        [InlineData(3, true)]
        [InlineData(5, false)]
        public async Task IppJobIsSentWithItsAttributesOnlyToAPrinterThatIsNotStopped(int printerState, bool printed)
        {
            using (var printer = new IppPrinter(printerState))
            {
                var attempt = Print(Delivery.Request(PrinterVendor.Unknown, DeliveryMethod.Ipp, printer.Port));

                Assert.Equal(printed, attempt.IsPrinterAvailable);
                var result = await attempt.Printing;
                Assert.Equal(printed ? ResultCode.Success : ResultCode.PrinterNotAvailable, result.ResultCode);
                // In both cases the first request is Get-Printer-Attributes (0x0B), asking only
                // for printer-state.
                Assert.Equal(0x0B, printer.Requests[0].Operation);
                Assert.Equal("printer-state", printer.Requests[0].Attributes["requested-attributes"]);
                if (!printed)
                {
                    Assert.Contains("Stopped", result.ResultData);
                    return;
                }
                // The second request is Print-Job (0x02). Its user and job name are
                // Delivery.Request's and Delivery.Job's defaults, and the document must equal Job.
                var printJob = printer.Requests[1];
                Assert.Equal(0x02, printJob.Operation);
                Assert.Equal($"http://127.0.0.1:{printer.Port}/ipp/print", printJob.Attributes["printer-uri"]);
                Assert.Equal("alice", printJob.Attributes["requesting-user-name"]);
                Assert.Equal("Report", printJob.Attributes["job-name"]);
                Assert.Equal("application/octet-stream", printJob.Attributes["document-format"]);
                Assert.Equal(Job, printJob.Document);
            }
        }
    }

    /// <summary>
    /// An IPP printer on loopback that reads requests with its own decoder, answers
    /// Get-Printer-Attributes with the printer state it was given, and accepts Print-Job.
    /// </summary>
    sealed class IppPrinter : IDisposable
    {
        /// <summary>
        /// One decoded request. An attribute seen twice keeps its last value, and Document holds
        /// every byte after the end-of-attributes tag.
        /// </summary>
        public class Request
        {
            public int Operation;
            public Dictionary<string, string> Attributes = new Dictionary<string, string>();
            public string Document;
        }

        readonly HttpListener listener = new HttpListener();
        public readonly int Port;
        /// <summary>
        /// Added to under a lock from the listener task; the tests read it only after awaiting the
        /// print.
        /// </summary>
        public readonly List<Request> Requests = new List<Request>();

        public IppPrinter(int state)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            listener.Start();
            // Serves one request at a time until Dispose closes the listener, which makes the
            // pending GetContextAsync fail and ends the task.
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    var body = new MemoryStream();
                    context.Request.InputStream.CopyTo(body);
                    var request = Decode(body.ToArray(), out var requestId);
                    lock (Requests)
                        Requests.Add(request);
                    var reply = new MemoryStream();
                    // IPP version 1.1 and status 0 (successful-ok), followed by the request id
                    // echoed in big-endian order.
                    reply.Write(new byte[] { 1, 1, 0, 0 }, 0, 4);
                    reply.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(requestId)), 0, 4);
                    // The operation-attributes group (0x01) has to start with the charset (0x47)
                    // and the natural language (0x48).
                    reply.WriteByte(0x01);
                    WriteAttribute(reply, 0x47, "attributes-charset", Encoding.ASCII.GetBytes("utf-8"));
                    WriteAttribute(reply, 0x48, "attributes-natural-language", Encoding.ASCII.GetBytes("en"));
                    // Only Get-Printer-Attributes gets a printer-attributes group (0x04), holding
                    // printer-state as a 4-byte big-endian enum (0x23).
                    if (request.Operation == 0x0B)
                    {
                        reply.WriteByte(0x04);
                        WriteAttribute(reply, 0x23, "printer-state", BitConverter.GetBytes(IPAddress.HostToNetworkOrder(state)));
                    }
                    reply.WriteByte(0x03);
                    context.Response.ContentType = "application/ipp";
                    context.Response.OutputStream.Write(reply.ToArray(), 0, (int)reply.Length);
                    context.Response.Close();
                }
            });
        }

        /// <summary>
        /// Writes the tag, a 2-byte big-endian name length, the name, a 2-byte value length and the
        /// value; "printer-state" has 13 characters, so its length is written as 0x00 0x0D. Only
        /// the low 16 bits of a length are kept.
        /// </summary>
        static void WriteAttribute(Stream stream, byte tag, string name, byte[] value)
        {
            var nameBytes = Encoding.ASCII.GetBytes(name);
            stream.WriteByte(tag);
            stream.Write(new[] { (byte)(nameBytes.Length >> 8), (byte)nameBytes.Length }, 0, 2);
            stream.Write(nameBytes, 0, nameBytes.Length);
            stream.Write(new[] { (byte)(value.Length >> 8), (byte)value.Length }, 0, 2);
            stream.Write(value, 0, value.Length);
        }

        static Request Decode(byte[] body, out int requestId)
        {
            // Bytes 0–1 are the version and are skipped; bytes 2–3 hold the operation, and 4–7 the
            // request id, both big-endian.
            var request = new Request { Operation = (body[2] << 8) | body[3] };
            requestId = (body[4] << 24) | (body[5] << 16) | (body[6] << 8) | body[7];
            var position = 8;
            while (body[position] != 0x03)
            {
                // Tags below 0x10 are group delimiters and take up one byte. The 0x03 end tag
                // stops the loop, and every other tag starts a name and value pair.
                if (body[position] < 0x10)
                {
                    position++;
                    continue;
                }
                // An extra value of a multi-valued attribute has a zero-length name, so it is
                // stored under the empty key.
                var nameLength = (body[position + 1] << 8) | body[position + 2];
                var name = Encoding.UTF8.GetString(body, position + 3, nameLength);
                position += 3 + nameLength;
                var valueLength = (body[position] << 8) | body[position + 1];
                request.Attributes[name] = Encoding.UTF8.GetString(body, position + 2, valueLength);
                position += 2 + valueLength;
            }
            // Whatever follows the end tag is the document. A body without a 0x03 tag in a tag
            // position runs the loop past the end and throws.
            request.Document = Encoding.UTF8.GetString(body, position + 1, body.Length - position - 1);
            return request;
        }

        public void Dispose() => listener.Close();
    }
}
