/*
 * Runs the built service executable as a separate process, from a fresh copy of its build output,
 * against an in-process Controller listening on loopback. The constructor copies the output,
 * starts the controller on a free port with settings read from controller.config, and merges free
 * ports into the copy's spooler.config. Start launches a process with redirected streams and
 * appends every output and error line to one buffer under a lock; WaitForOutput polls that buffer,
 * and Stop sends "stop" on standard input and expects exit code 0. The update test also starts a
 * management server process that offers a zip of the built spooler under a newer version.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FlexiSpoolerService.Tests
{
    /// <summary>
    /// The service program started from a copy of its build folder, with the controller stand-in.
    /// </summary>
    public class ServiceHostTests : IDisposable
    {
        const string Version = "6.0.16.1";
        static readonly string binFolder = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The name of the bin folder's parent: for tests run from bin/Debug/net48 it is "Debug".
        /// It is used to find the other projects' outputs built the same way.
        /// </summary>
        static readonly string configuration = new DirectoryInfo(binFolder).Parent.Name;
        static readonly string repository = FindRepository();
        /// <summary>
        /// A "Service" folder inside a unique temporary folder, so the update package can sit
        /// beside it in the parent folder.
        /// </summary>
        readonly string service = Path.Combine(Path.GetTempPath(), "service-" + Guid.NewGuid(), "Service");
        readonly Controller.Controller controller;
        readonly StringBuilder output = new StringBuilder();

        /// <summary>
        /// Walks up from the bin folder until a folder holds All.slnx. If no ancestor has that
        /// file, folder becomes null after the root and the loop throws.
        /// </summary>
        static string FindRepository()
        {
            var folder = new DirectoryInfo(binFolder);
            while (!File.Exists(Path.Combine(folder.FullName, "All.slnx")))
                folder = folder.Parent;
            return folder.FullName;
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public ServiceHostTests()
        {
            CopyFolder(Path.Combine(repository, "020_FlexiSpoolerService", "bin", configuration, "net48"), service);
            var settings = JObject.Parse(File.ReadAllText(Path.Combine(binFolder, "controller.config")));
            // The controller's SQLPRPrt setting gets a free port as well, so no fixed port is
            // needed on the test machine.
            settings["configuration"]["SQLPRPrt"] = FreePort().ToString();
            var controllerPort = FreePort();
            controller = new Controller.Controller(settings, TextWriter.Null);
            Assert.True(controller.Start("127.0.0.1", controllerPort));
            Configure(new JObject { ["controllerPort"] = controllerPort, ["spoolerPort"] = FreePort(), ["desktopInterfacePort"] = FreePort() });
        }

        void Configure(JObject values)
        {
            var path = Path.Combine(service, "spooler.config");
            var settings = JObject.Parse(File.ReadAllText(path));
            // Merge overwrites the given keys and adds any new ones, while the rest of the file is
            // kept.
            settings.Merge(values);
            File.WriteAllText(path, settings.ToString());
        }

        static void CopyFolder(string from, string to)
        {
            // Each subfolder is recreated by swapping the source prefix for the target; the target
            // itself is created afterwards in case the source has no subfolders.
            foreach (var folder in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(folder.Replace(from, to));
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                File.Copy(file, file.Replace(from, to));
        }

        Process Start(string program, string arguments, string folder)
        {
            var process = Process.Start(new ProcessStartInfo(program, arguments)
            {
                WorkingDirectory = folder, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            });
            // Output and error events arrive on different threads, so the buffer is locked on
            // every append and read.
            process.OutputDataReceived += (sender, line) => { lock (output) output.AppendLine(line.Data); };
            process.ErrorDataReceived += (sender, line) => { lock (output) output.AppendLine(line.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        void WaitForOutput(string text, int seconds = 60)
        {
            // Checks every 100 ms, up to seconds × 10 times: the default 60 seconds allows 600
            // checks. Assert.Contains then fails with the output seen so far.
            for (var waited = 0; waited < seconds * 10 && !Output.Contains(text); waited++)
                Thread.Sleep(100);
            Assert.Contains(text, Output);
        }

        string Output
        {
            get { lock (output) return output.ToString(); }
        }

        static void Stop(Process host)
        {
            // The host reads "stop" from standard input and must exit with code 0 within 30
            // seconds.
            host.StandardInput.WriteLine("stop");
            Assert.True(host.WaitForExit(30000));
            Assert.Equal(0, host.ExitCode);
        }

        [Fact]
        public void ServiceLoadsStartsAndUnloadsTheSpooler()
        {
            using (var host = Start(Path.Combine(service, "FlexiSpoolerService.exe"), "", service))
            {
                WaitForOutput("Service started successfully.");
                WaitForOutput($"[Spooler {Version}] Started listening for jobs.");
                Stop(host);
            }
            // The unload line is checked after the process has exited, because it is written while
            // the host shuts down.
            Assert.Contains($"[Spooler {Version}] Unloaded.", Output);
        }

        [Fact]
        public void UpdateFromTheManagementServerIsAppliedAtRunTime()
        {
            var package = Path.Combine(Path.GetDirectoryName(service), "spooler.zip");
            var built = Path.Combine(service, "Spooler " + Version);
            using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
                foreach (var file in Directory.GetFiles(built, "*", SearchOption.AllDirectories))
                    zip.CreateEntryFromFile(file, "Service/Spooler 6.0.16.2/" + file.Substring(built.Length + 1).Replace('\\', '/'));
            var managementPort = FreePort();
            Configure(new JObject { ["automaticUpdatesEnabled"] = true, ["imsCommunicationPort"] = managementPort });

            // The management server takes its port, the version it offers and the path of the
            // package to serve.
            var management = Start("dotnet", $"\"{Path.Combine(repository, "stubs", "ManagementServer", "bin", configuration, "net10.0", "ManagementServer.dll")}\" {managementPort} 6.0.16.2 \"{package}\"", service);
            try
            {
                WaitForOutput("Management server listening");
                using (var host = Start(Path.Combine(service, "FlexiSpoolerService.exe"), "", service))
                {
                    // Allows 120 seconds, since the update has to download and unpack the package
                    // and load the new spooler.
                    WaitForOutput("FlexiSpooler self-update complete.", 120);
                    WaitForOutput("updateStatus\":\"UP_TO_DATE");
                    Stop(host);
                }
            }
            finally
            {
                // Killed in finally, so the management server does not outlive a failing test.
                management.Kill();
            }
            Assert.Contains("POST /system/v1/register", Output);
            Assert.Contains("[Spooler 6.0.16.2] Unloaded.", Output);
            // The controller records the calls it receives, and the updated spooler must have
            // asked it for IMSService.authorizeFsp.
            Assert.Contains(controller.Recorded, r => r.Key == "IMSService.authorizeFsp");

            // The desktop client that the new spooler restarts, reading the service's configuration.
            var client = Path.Combine(service, "Spooler 6.0.16.2", "DesktopInterface");
            // Only the client executable is in the new version's DesktopInterface folder; neither
            // configuration file was placed beside it.
            Assert.Equal((true, false, false), (File.Exists(Path.Combine(client, "DesktopInterface.exe")),
                File.Exists(Path.Combine(client, "spooler.config")), File.Exists(Path.Combine(client, "locations.config"))));
        }

        public void Dispose()
        {
            // Only the controller is stopped here; the host and management processes are stopped
            // inside the tests.
            controller.Stop();
        }
    }
}
