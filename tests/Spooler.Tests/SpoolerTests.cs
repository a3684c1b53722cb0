/*
 * End-to-end tests against the single spooler that SpoolerFixture starts and shares across this
 * class. Jobs arrive over LPR, over the legacy line protocol and over HTTP from another spooler.
 * The tests check the controller's recorded calls, the files in the job store, the bytes the raw
 * printer receives, the HTTP routing, desktop notifications and refusal while stopping. Since the
 * fixture is shared, each test uses its own title or GUID and filters the recorded calls by it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Common;
using Contracts;
using JobReceiver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Spooler.Tests
{
    public class SpoolerTests : IClassFixture<SpoolerFixture>
    {
        /// <summary>
        /// A one-page PostScript job wrapped in PJL and ended by a PJL EOJ. Being ASCII, its string
        /// length equals its byte count, which the jobSize check relies on.
        /// </summary>
        const string PostScriptJob = "\u001b%-12345X@PJL JOB\r\n@PJL ENTER LANGUAGE=POSTSCRIPT\r\n%!PS-Adobe-3.0\n%%Page: 1 1\nshowpage\n%%EOF\n\u001b%-12345X@PJL EOJ\r\n";
        readonly SpoolerFixture spooler;
        readonly HttpClient http = new HttpClient();

        public SpoolerTests(SpoolerFixture spooler)
        {
            this.spooler = spooler;
        }

        Task<HttpResponseMessage> Post(string route, string body) =>
            http.PostAsync($"http://127.0.0.1:{spooler.HttpPort}/{route}", new StringContent(body));

        /// <summary>
        /// Follows the LPD exchange of RFC 1179. It sends a receive-job command for queue secure,
        /// then a control file subcommand with its length, then the control file ended by a zero
        /// byte. It then sends a data file subcommand with its length and the data ended by a zero
        /// byte. One acknowledgement byte is read after each of the five messages. The control file
        /// gives the host, user alice, the title twice and an l line naming the data file.
        /// </summary>
        static byte[] SendLpr(int port, string title, byte[] data)
        {
            var control = Encoding.ASCII.GetBytes($"Hhost\nPalice\nJ{title}\nN{title}\nldfA001host\n");
            var acks = new List<byte>();
            using (var client = new TcpClient("127.0.0.1", port))
            {
                var stream = client.GetStream();
                foreach (var message in new[]
                {
                    Encoding.ASCII.GetBytes("\u0002secure\n"),
                    Encoding.ASCII.GetBytes($"\u0002{control.Length} cfA001host\n"), control.Concat(new byte[] { 0 }).ToArray(),
                    Encoding.ASCII.GetBytes($"\u0003{data.Length} dfA001host\n"), data.Concat(new byte[] { 0 }).ToArray()
                })
                {
                    stream.Write(message, 0, message.Length);
                    acks.Add((byte)stream.ReadByte());
                }
            }
            return acks.ToArray();
        }

        Guid ReceiveByLpr(string title)
        {
            // new byte[5] is five zeros, meaning all five messages were acknowledged as accepted.
            Assert.Equal(new byte[5], SendLpr(spooler.LprPort, title, Encoding.ASCII.GetBytes(PostScriptJob)));
            // The job GUID is only known from the controller's ReceiveJob record, found by the
            // unique title. Last picks the newest if a title repeats.
            SpoolerFixture.WaitFor(() => spooler.Recorded("JobsService.ReceiveJob").Any(t => (string)t.Value["jobTitle"] == title));
            return Guid.Parse((string)spooler.Recorded("JobsService.ReceiveJob").Last(t => (string)t.Value["jobTitle"] == title).Value["jobGuid"]);
        }

        /// <summary>
        /// Builds a print request in which requestId and jobGuid are the same job. It sends the job
        /// raw to a printer on loopback at the given port.
        /// </summary>
        static string RawPrintRequest(Guid job, int printerPort, string vendor = "HP") =>
            $@"{{ ""requestId"": ""{job}"", ""printJob"": {{ ""jobId"": 42, ""jobGuid"": ""{job}"", ""jobTitle"": ""report"", ""finishingOptions"": {{}} }},
                ""user"": {{ ""userName"": ""alice"", ""displayName"": ""Alice"" }},
                ""printer"": {{ ""hostName"": ""127.0.0.1"", ""port"": {printerPort}, ""vendor"": ""{vendor}"", ""deliveryMethod"": ""Raw"", ""jobEncoding"": ""utf-8"", ""allowSystemTags"": [] }} }}";

        [Fact]
        public void InstallersBesideTheSpoolerProvideItsServiceAndJobReceiver()
        {
            Assert.IsType<Services.SpoolerService>(spooler.Spooler.Container.Resolve<ISpoolerService>());
            Assert.IsType<JobReceiver.JobReceiver>(spooler.Spooler.Container.Resolve<IJobReceiver>());
        }

        [Fact]
        public void LprJobIsAcknowledgedStoredAnalysedAndItsTicketAccepted()
        {
            var job = ReceiveByLpr("Quarterly report");

            // Last without a filter works because ReceiveByLpr has just waited for this job and no
            // other test runs at the same time.
            var ticket = spooler.Recorded("JobsService.ReceiveJob").Last().Value;
            Assert.Equal("alice", (string)ticket["userName"]);
            Assert.Equal(PostScriptJob.Length, (long)ticket["jobSize"]);
            Assert.Equal(new[] { "Pjl", "PostScript" }, ticket["properties"]["jobLanguages"].Select(l => (string)l));
            // The store keeps .job, .controller and .jobinfo files named by the job GUID. The job
            // file holds the data exactly as sent.
            Assert.Equal(PostScriptJob, File.ReadAllText(Path.Combine(spooler.Store, job + ".job")));
            Assert.Contains(spooler.Controller.Id, File.ReadAllText(Path.Combine(spooler.Store, job + ".controller")));
            Assert.Equal("Quarterly report", (string)JObject.Parse(File.ReadAllText(Path.Combine(spooler.Store, job + ".jobinfo")))["title"]);
        }

        /// <summary>
        /// Gives -1 both at end of stream and when the connection is reset, so either way of
        /// closing counts as closed.
        /// </summary>
        static int ReadOrClosed(Stream stream)
        {
            try
            {
                return stream.ReadByte();
            }
            catch (IOException)
            {
                return -1;
            }
        }

        [Fact]
        public void LprCommandsTheListenerRefusesAreAnsweredAsTheProtocolSays()
        {
            using (var client = new TcpClient("127.0.0.1", spooler.LprPort))
            {
                var stream = client.GetStream();
                // LPD command 4 for queue q, ended by a line feed. The spooler is expected to
                // close the connection without answering.
                stream.Write(new byte[] { 4, (byte)'q', 10 }, 0, 3);
                Assert.Equal(-1, ReadOrClosed(stream)); // unsupported: closed without an answer
            }
            using (var client = new TcpClient("127.0.0.1", spooler.LprPort))
            {
                var stream = client.GetStream();
                var queue = Encoding.ASCII.GetBytes("\u0002secure\n");
                stream.Write(queue, 0, queue.Length);
                Assert.Equal(0, stream.ReadByte());
                // The size field "many" is not a number.
                var badSize = Encoding.ASCII.GetBytes("\u0003many dfA001host\n");
                stream.Write(badSize, 0, badSize.Length);
                Assert.Equal(0, stream.ReadByte()); // the sub-command is acknowledged before its size is read
                Assert.Equal(1, stream.ReadByte()); // then the job is refused
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LegacyClientJobIsStoredPlainOrCompressed(bool compressed)
        {
            // A different title per case keeps the two runs apart in the shared controller
            // records.
            var title = $"Legacy: {(compressed ? "zipped" : "plain")}";
            var data = Encoding.ASCII.GetBytes(PostScriptJob);
            var block = data;
            if (compressed)
            {
                // ToArray runs after the zlib stream is disposed, which writes out the end of the
                // compressed data. MemoryStream.ToArray still works on a closed stream.
                var zipped = new MemoryStream();
                using (var zlib = new Ionic.Zlib.ZlibStream(zipped, Ionic.Zlib.CompressionMode.Compress))
                    zlib.Write(data, 0, data.Length);
                block = zipped.ToArray();
            }
            using (var client = new TcpClient("127.0.0.1", spooler.LegacyPort))
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.UTF8);
                // Every protocol line carries the same fixed prefix and ends with a line feed.
                void Send(string line) { var bytes = Encoding.UTF8.GetBytes("%%%SafeQ-" + line + "\n"); stream.Write(bytes, 0, bytes.Length); }
                Send("For:alice");
                Send("Title:" + title);
                Send("LP:secure");
                if (compressed)
                    Send("Compression:ZIP");
                // The license question is answered with a line that has to be read before the data
                // is sent.
                Send("Get-License:Compression");
                Assert.Equal("%%%SafeQ-License:Enabled", reader.ReadLine());
                // A Data header announces the byte count of the block that follows. Data:0 then
                // ends the data.
                Send("Data:" + block.Length);
                stream.Write(block, 0, block.Length);
                Send("Data:0");
                Send("Get-ConnectionClose:");
                Assert.Equal("%%%SafeQ-ConnectionClose:OK", reader.ReadLine());
            }

            SpoolerFixture.WaitFor(() => spooler.Recorded("JobsService.ReceiveJob").Any(t => (string)t.Value["jobTitle"] == title));
            var job = (string)spooler.Recorded("JobsService.ReceiveJob").Last(t => (string)t.Value["jobTitle"] == title).Value["jobGuid"];
            // In both cases the store holds the uncompressed job, so a compressed block is stored
            // decompressed.
            Assert.Equal(PostScriptJob, File.ReadAllText(Path.Combine(spooler.Store, job + ".job")));
        }

        [Fact]
        public async Task ControllerPrintRequestReachesTheRawPrinterAndItsResultIsReported()
        {
            var job = ReceiveByLpr("To print");
            await spooler.Controller.Command($"send SpoolerService.PrintJob * {RawPrintRequest(job, spooler.Printer.Port)}");

            // Waiting for JobWasPrinted means the earlier JobIsPrinting record should already be
            // there.
            SpoolerFixture.WaitFor(() => spooler.Recorded("JobsService.JobWasPrinted").Any(r => (string)r.Value["jobGuid"] == job.ToString()));
            Assert.Contains(spooler.Recorded("JobsService.JobIsPrinting"), r => (string)r.Value["jobGuid"] == job.ToString());
            Assert.Equal("Success", (string)spooler.Recorded("JobsService.JobWasPrinted").Last().Value["resultCode"]);
            string printed;
            lock (spooler.Printer.Jobs)
                printed = Encoding.ASCII.GetString(spooler.Printer.Jobs.Last());
            // The printed bytes must have gained a PJL USERNAME line for alice and must still
            // contain the PostScript header.
            Assert.Contains("@PJL SET USERNAME=\"alice\"\n", printed);
            Assert.Contains("%!PS-Adobe-3.0\n", printed);
        }

        [Fact]
        public async Task DeletedJobsLeaveNoFiles()
        {
            var job = ReceiveByLpr("To delete");
            // DeleteJobs takes a JSON array of GUIDs. The test passes once no file named after the
            // job is left in the store.
            await spooler.Controller.Command($"send SpoolerService.DeleteJobs * [\"{job}\"]");
            SpoolerFixture.WaitFor(() => !Directory.GetFiles(spooler.Store, job + ".*").Any());
        }

        [Fact]
        public async Task FarRoamingJobFromAnotherSpoolerIsStoredAndPrinted()
        {
            var job = Guid.NewGuid();
            // Describes a job received elsewhere, with its languages and default properties
            // already filled in. Its size is the byte count of the uncompressed job.
            var info = new JobInfo(job, "roaming", PostScriptJob.Length, "secure", "alice", Guid.NewGuid(), DateTime.UtcNow, "other")
            {
                JobLanguages = new List<JobLanguage> { JobLanguage.Pjl, JobLanguage.PostScript },
                Properties = PrintJobProperties.WithDefaults(new List<JobLanguage> { JobLanguage.Pjl, JobLanguage.PostScript })
            };
            var zipped = new MemoryStream();
            using (var gzip = new GZipStream(zipped, CompressionMode.Compress))
                gzip.Write(Encoding.ASCII.GetBytes(PostScriptJob), 0, PostScriptJob.Length);
            var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{spooler.HttpPort}//ReceiveJob") { Content = new ByteArrayContent(zipped.ToArray()) };
            // The body is gzip-compressed and marked so with Content-Encoding. The job description
            // and print request travel Base64-encoded in headers.
            request.Content.Headers.ContentEncoding.Add("gzip");
            request.Headers.Add("JobInfo", JsonConvert.SerializeObject(info).Base64Encode());
            request.Headers.Add("PrintRequest", JObject.Parse(RawPrintRequest(job, spooler.Printer.Port)).ToString().Base64Encode());

            Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(request)).StatusCode);

            SpoolerFixture.WaitFor(() => spooler.Recorded("JobsService.JobWasPrinted").Any(r => (string)r.Value["jobGuid"] == job.ToString()));
            // The stored job is the decompressed body.
            Assert.Equal(PostScriptJob, File.ReadAllText(Path.Combine(spooler.Store, job + ".job")));
        }

        [Fact]
        public async Task HttpRoutesAnswerLocallyOrThroughTheController()
        {
            // Ping is answered by the spooler with "true".
            var ping = await Post("ping", "true");
            Assert.Equal("true", await ping.Content.ReadAsStringAsync());

            // checkUserExists is not answered locally. It goes through the controller, whose
            // answer comes back as the body.
            var forwarded = await Post("UserService.checkUserExists", "\"alice\"");
            Assert.Equal(HttpStatusCode.OK, forwarded.StatusCode);
            Assert.Equal("true", await forwarded.Content.ReadAsStringAsync());

            var configuration = JObject.Parse(await (await Post("ConfigurationService.getConfigurationAsMap", "{}")).Content.ReadAsStringAsync());
            // The configuration map holds the SQLPRPrt value the fixture set to the LPR port.
            Assert.Equal(spooler.LprPort.ToString(), (string)configuration["SQLPRPrt"]);
        }

        [Fact]
        public async Task DesktopInterfaceGetsTheControllersNotification()
        {
            var desktop = new Ymq.Ymq(new Ymq.ConnectionSettings("alice", "Client", null, TimeSpan.FromSeconds(5)));
            var shown = new TaskCompletionSource<string>();
            desktop.Services.Register<Logging.ActivityIdWrapper<WindowNotification>>("UiService.ShowWindowNotification", n => shown.TrySetResult(n.Payload.Message));
            var client = desktop.CreateClient(desktop.FormatServerAddress("127.0.0.1", spooler.DesktopPort), null);
            try
            {
                Assert.True(await client.Connect());
                // The controller command is sent only after a send from the client has succeeded
                // and a further 500 ms have passed.
                SpoolerFixture.WaitFor(() => client.TrySend("keep", 0).Result);
                await Task.Delay(500);
                await spooler.Controller.Command("send SpoolerService.NotifyUser * {\"message\": \"Toner is low\", \"username\": \"alice\"}");
                // The notification must arrive within 10 seconds. WhenAny returns the delay task
                // instead if it does not.
                Assert.Same(shown.Task, await Task.WhenAny(shown.Task, Task.Delay(10000)));
                Assert.Equal("Toner is low", shown.Task.Result);
            }
            finally
            {
                client.Disconnect();
            }
        }

        [Fact]
        public async Task RequestsDuringStopAreRefusedWithServiceUnavailable()
        {
            var httpServer = spooler.Spooler.Container.Resolve<IHttpServer>();
            using (var slow = new TcpClient("127.0.0.1", spooler.HttpPort))
            {
                var stream = slow.GetStream();
                // Content-Length is 7 but only 4 body bytes are sent ("ali with its opening
                // quote), so this request stays unfinished.
                var head = Encoding.ASCII.GetBytes($"POST /UserService.checkUserExists HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: 7\r\n\r\n\"ali");
                stream.Write(head, 0, head.Length);
                await Task.Delay(1000);

                // Stop is called while the slow request is still open.
                var stopping = httpServer.Stop();
                // A new request during the stop is answered with 503. The stop itself must still
                // be pending because the slow request has not finished.
                Assert.Equal(HttpStatusCode.ServiceUnavailable, (await Post("ping", "true")).StatusCode);
                Assert.False(stopping.IsCompleted);

                // The remaining 3 bytes complete the 7-byte body. After that, the stop has to
                // finish within 10 seconds.
                var rest = Encoding.ASCII.GetBytes("ce\"");
                stream.Write(rest, 0, rest.Length);
                Assert.Same(stopping, await Task.WhenAny(stopping, Task.Delay(10000)));
            }
            // The HTTP server is started again because later tests share this spooler.
            Assert.True(httpServer.Start());
        }
    }
}
