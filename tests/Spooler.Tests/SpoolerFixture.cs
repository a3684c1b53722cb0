using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Spooler.Tests
{
    /// <summary>
    /// A spooler built by its own composition root from the assemblies beside it, in a temporary
    /// working folder, with the controller stand-in and a raw printer on loopback.
    /// </summary>
    public class SpoolerFixture : IDisposable
    {
        readonly string previousDirectory = Directory.GetCurrentDirectory();
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "spooler-" + Guid.NewGuid());
        /// <summary>
        /// Each port comes from its own bind to port 0, so the five values are distinct when they
        /// are taken.
        /// </summary>
        public readonly int ControllerPort = FreePort(), HttpPort = FreePort(), LprPort = FreePort(), LegacyPort = FreePort(), DesktopPort = FreePort();
        public readonly Controller.Controller Controller;
        public readonly RawPrinter Printer = new RawPrinter();
        public readonly Spooler Spooler;

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A derived fixture can override this to add settings. The text is spliced in after
        /// waitForDataTimeout, so it has to start with a comma.
        /// </summary>
        protected virtual string ExtraSettings => "";

        public SpoolerFixture()
        {
            Directory.CreateDirectory(Folder);
            // In the verbatim interpolated string, doubled quotes are JSON quotes and doubled
            // braces are the literal object braces.
            File.WriteAllText(Path.Combine(Folder, "spooler.config"), $@"{{ ""listeningOnAddress"": ""127.0.0.1"", ""controllerPort"": {ControllerPort},
                ""spoolerPort"": {HttpPort}, ""desktopInterfacePort"": {DesktopPort}, ""serverDiscoveryEnabled"": false, ""SecureHttp"": false,
                ""legacyClientEnabled"": true, ""legacyClientPort"": {LegacyPort}, ""waitForDataTimeout"": 5000 {ExtraSettings} }}");
            File.WriteAllText(Path.Combine(Folder, "locations.config"),
                @"{ ""currentLocationId"": ""office"", ""locations"": { ""office"": { ""id"": ""office"", ""addresses"": [""127.0.0.1""], ""spooling"": true } } }");
            // The controller settings come from controller.config beside the tests. SQLPRPrt is
            // pointed at the LPR port, and the HTTP configuration test reads that value back.
            var settings = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "controller.config")));
            settings["configuration"]["SQLPRPrt"] = LprPort.ToString();
            Controller = new Controller.Controller(settings, TextWriter.Null);
            Assert.True(Controller.Start("127.0.0.1", ControllerPort));

            // The folder becomes current only after the controller has started, and before the
            // spooler is constructed.
            Directory.SetCurrentDirectory(Folder);
            Spooler = new Spooler();
            // Initialize must succeed before Start is called.
            Assert.True(Spooler.Initialize());
            Assert.True(Spooler.Start(null));
        }

        public string Store => Path.Combine(Folder, "JobStore");

        public List<KeyValuePair<string, JToken>> Recorded(string service)
        {
            // The matching records are copied under the lock, so the caller gets a list that later
            // records do not change.
            lock (Controller.Recorded)
                return Controller.Recorded.Where(r => r.Key == service).ToList();
        }

        /// <summary>
        /// Polls every 100 ms for at most seconds × 10 tries (200 tries for the default 20). The
        /// final assertion re-checks the condition, so a timeout fails the test.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            for (var waited = 0; waited < seconds * 10 && !condition(); waited++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        public void Dispose()
        {
            // Only the task given to Stop is waited on, for at most 10 seconds. StopCommunication
            // gets its own task, which is not awaited.
            var stopping = new SpoolerInterface.RemoteTask();
            Spooler.StopCommunication(new SpoolerInterface.RemoteTask());
            Spooler.Stop(stopping);
            stopping.Task.Wait(10000);
            Controller.Stop();
            Printer.Dispose();
            Directory.SetCurrentDirectory(previousDirectory);
        }
    }

    /// <summary>A printer on a raw TCP port that keeps the bytes of each connection.</summary>
    public class RawPrinter : IDisposable
    {
        /// <summary>
        /// Bound to port 0, so Port is only meaningful after Start has assigned the actual port.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly List<byte[]> Jobs = new List<byte[]>();
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public RawPrinter()
        {
            listener.Start();
            // Accepts one connection at a time and reads it until the sender closes. The whole
            // byte array is then added to Jobs under the same lock the tests use when reading.
            // Once Dispose stops the listener, the pending accept fails and the background task
            // ends.
            Task.Run(async () =>
            {
                while (true)
                {
                    using (var client = await listener.AcceptTcpClientAsync())
                    using (var data = new MemoryStream())
                    {
                        await client.GetStream().CopyToAsync(data);
                        lock (Jobs)
                            Jobs.Add(data.ToArray());
                    }
                }
            });
        }

        public void Dispose() => listener.Stop();
    }
}
