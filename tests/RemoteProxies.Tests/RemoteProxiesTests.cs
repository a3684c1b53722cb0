using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Castle.Windsor;
using Configuration;
using Contracts;
using Newtonsoft.Json.Linq;
using RemoteProxies;
using SpoolerInterface;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RemoteProxies.Tests
{
    public class RemoteProxiesTests : IDisposable
    {
        /// <summary>
        /// Saved at construction so Dispose can put the working directory back.
        /// </summary>
        readonly string previousDirectory = Directory.GetCurrentDirectory();
        readonly string folder = Path.Combine(Path.GetTempPath(), "remoteproxies-" + Guid.NewGuid());
        readonly int controllerPort = FreePort();
        readonly int desktopPort = FreePort();
        /// <summary>
        /// Json.NET accepts the single-quoted names. The '_' under internalLdapReplaceAtChar is the
        /// value the tests later read back as LdapAtCharReplacement, which shows that configuration
        /// came from the controller.
        /// </summary>
        readonly JObject controllerSettings = JObject.Parse(@"{ 'spocGuid': 'c0ffee00-0000-4000-8000-000000000001',
            'configuration': { 'internalLdapReplaceAtChar': '_', 'offlinePrintEnabled': 'true' } }");
        readonly IWindsorContainer container = new WindsorContainer();
        Controller.Controller controller;

        /// <summary>
        /// Binding to port 0 makes the system pick a free port. The port is read and the listener
        /// released so the port can be handed to the code under test.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public RemoteProxiesTests()
        {
            Directory.CreateDirectory(folder);
            // In the interpolated string, doubled braces produce the literal JSON braces around
            // the two chosen ports.
            File.WriteAllText(Path.Combine(folder, "spooler.config"),
                $"{{ \"controllerPort\": {controllerPort}, \"desktopInterfacePort\": {desktopPort}, \"serverDiscoveryEnabled\": false, \"connectionLostTimeout\": \"0:0:5\" }}");
            File.WriteAllText(Path.Combine(folder, "locations.config"),
                "{ \"currentLocationId\": \"office\", \"locations\": { \"office\": { \"id\": \"office\", \"addresses\": [\"127.0.0.1\"], \"spooling\": true } } }");
            // The folder is made current only after both files exist, and before the controller
            // starts and the installers run.
            Directory.SetCurrentDirectory(folder);
            StartController();
            // The typed factory facility is added before Install so it is in place when the
            // installers register their components.
            container.AddFacility<Castle.Facilities.TypedFactory.TypedFactoryFacility>();
            container.Install(new ConfigurationInstaller(), new RemoteProxiesInstaller());
        }

        void StartController()
        {
            // Creates a fresh controller on the same port each time. The offline test relies on
            // this to bring the controller back after stopping it.
            controller = new Controller.Controller(controllerSettings, TextWriter.Null);
            Assert.True(controller.Start("127.0.0.1", controllerPort));
        }

        public void Dispose()
        {
            // The container is disposed before the controller stops. The working directory is
            // restored before its folder is deleted.
            container.Dispose();
            controller.Stop();
            Directory.SetCurrentDirectory(previousDirectory);
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Every call makes new job and owner GUIDs, so jobs from different tests never collide.
        /// </summary>
        static JobInfo Job() => new JobInfo(Guid.NewGuid(), "report", 10, "queue", "alice", Guid.NewGuid(), DateTime.UtcNow, "127.0.0.1");

        [Fact]
        public async Task SpoolerFetchesItsConfigurationAndReportsJobsToTheController()
        {
            var proxy = container.Resolve<IServerProxy>();
            // The proxy has to start before the delivery configuration is resolved, because that
            // configuration is expected to hold the controller's values.
            Assert.True(await proxy.Start());

            Assert.Equal("_", container.Resolve<IDeliveryConfiguration>().LdapAtCharReplacement);

            var job = Job();
            var status = await proxy.AcceptJob(JobTicket.FromJobInfo(job, "spooler-host", false));
            Assert.True(status.JobAccepted);
            // The job list kept for this controller's id must contain only the job just accepted.
            Assert.Equal(new List<Guid> { job.Id }, await container.Resolve<JobStores.IJobListProvider>().GetJobList(controller.Id));

            // The server proxy also implements IPrintNotifier. The print result goes through that
            // interface.
            Assert.True(await ((IPrintNotifier)proxy).Send(new PrintResult("r1", job.Id, ResultCode.Success, "", null)));
            // The controller records calls in the background, so this polls for at most about 5
            // seconds (50 × 100 ms) until two calls are there.
            for (var waited = 0; waited < 50 && controller.Recorded.Count < 2; waited++)
                Thread.Sleep(100);

            // The job is received first and reported as printed second.
            Assert.Equal(new[] { "JobsService.ReceiveJob", "JobsService.JobWasPrinted" }, controller.Recorded.Select(r => r.Key));
            Assert.Equal(job.Id.ToString(), (string)controller.Recorded[1].Value["jobGuid"]);
            Assert.Equal(controller.Id, await container.Resolve<JobStores.IJobListProvider>().GetSpocId());
        }

        [Fact]
        public async Task LosingTheControllerSwitchesToOfflineModeAndBack()
        {
            File.WriteAllText("lastUsedPrinters.json", "[]");
            var proxy = container.Resolve<IServerProxy>();
            // Each OfflineModeChanged event releases the semaphore once. The first wait consumes
            // the switch to offline and the second the switch back.
            var changed = new SemaphoreSlim(0);
            proxy.OfflineModeChanged += () => changed.Release();
            Assert.True(await proxy.Start());
            Assert.Equal("_", container.Resolve<IDeliveryConfiguration>().LdapAtCharReplacement);

            // Stopping the controller is what must put the proxy into offline mode within 10
            // seconds.
            controller.Stop();
            Assert.True(await changed.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.True(proxy.OfflineMode);

            // A new controller on the same port must bring the proxy back online.
            StartController();
            Assert.True(await changed.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.False(proxy.OfflineMode);
        }

        [Fact]
        public async Task UiProxyCallsTheServicesTheDesktopClientRegistered()
        {
            var uiProxy = container.Resolve<IUiProxy>();
            // Start runs in the background while the desktop client connects. Its result is
            // awaited only after Connect has succeeded.
            var starting = Task.Run(() => uiProxy.Start());

            var desktop = new Ymq.Ymq(new Ymq.ConnectionSettings("alice", "Client", null, TimeSpan.FromSeconds(5)));
            var shown = new TaskCompletionSource<string>();
            // These handlers are registered under the service names the UI proxy calls.
            // TrySetResult keeps a repeated notification from throwing.
            desktop.Services.Register<Logging.ActivityIdWrapper<TrayNotification>>("UiService.ShowTrayNotification", n => shown.TrySetResult(n.Payload.MessageKey));
            // The handler replaces %user% with alice. The call below passes DOMAIN\%user% and
            // therefore gets DOMAIN\alice back.
            desktop.Services.Register<Logging.ActivityIdWrapper<string>, string>("UiService.GetCurrentUserName", t => Task.FromResult(t.Payload.Replace("%user%", "alice")));
            var client = desktop.CreateClient(desktop.FormatServerAddress("127.0.0.1", desktopPort), null);
            try
            {
                Assert.True(await client.Connect());
                Assert.True(await starting);

                // The second argument is what reaches the desktop as the notification's
                // MessageKey.
                await uiProxy.NotifyUser("Printed", "Your job is done", "alice", NotificationType.Info);
                Assert.Equal("Your job is done", await shown.Task);
                Assert.Equal("DOMAIN\\alice", await uiProxy.GetCurrentUserName("alice", "DOMAIN\\%user%"));
            }
            finally
            {
                // Disconnecting and stopping happen even if an assertion fails, so the desktop
                // port is released for the next test.
                client.Disconnect();
                uiProxy.Stop();
            }
        }
    }
}
