/*
 * Runs the spooler's remote proxies and the desktop client's container in one process, so that the
 * spooler side can call the desktop services over Ymq on a loopback port. The constructor first
 * writes spooler.config and locations.config into a fresh temporary folder and makes it the
 * working directory; only then does it install the spooler container, register the spooler-side
 * handlers the desktop calls back into, start the UI proxy on a background task and install the
 * desktop container on an Eto platform. Tests that need the connection build a UiService through
 * StartUiService, which blocks until the proxy reports it is connected. Dispose stops the proxy,
 * disposes both containers and restores the previous working directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Castle.Windsor;
using Castle.Windsor.Installer;
using Configuration;
using Contracts;
using DesktopInterface.BillingCodes;
using DesktopInterface.Providers;
using RemoteProxies;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DesktopInterface.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, port and pair
    /// of containers. Test parallelization is disabled for the assembly, and the constructor
    /// depends on that because it changes the process-wide current directory.
    /// </summary>
    public class DesktopInterfaceTests : IDisposable
    {
        // Eto detects no platform here, so one is set: not Windows Forms, so the container takes
        // the Eto dialogs, as on macOS (the WPF ones cannot load under Mono).
        class MacPlatform : Eto.Platform
        {
            public override string ID => "Mac";
        }

        /// <summary>
        /// Stores each notification as "Type: title: message", the exact text the first test
        /// compares against.
        /// </summary>
        class RecordingTray : ITrayApp
        {
            public readonly List<string> Shown = new List<string>();
            public void ShowNotification(string title, string message, NotificationType notificationType) => Shown.Add($"{notificationType}: {title}: {message}");
        }

        // The base rules with the dialog answered by the test.
        class AnsweringDialogs : BaseDialogProvider
        {
            /// <summary>
            /// Every text passed to ShowOrUpdateWindow is kept in order, so the tests read the
            /// window's current content with Last().
            /// </summary>
            public readonly List<string> Windows = new List<string>();
            public AnsweringDialogs(IUserBillingCodesCache cache, ICommonConfiguration configuration) : base(cache, null, configuration) { }
            public override int ActiveDialogs => 0;
            protected override void ShowOrUpdateWindow(string jobs) => Windows.Add(jobs);
            public override void ShowNotificationDialog(WindowNotification windowNotification, TimeSpan timeout) { }
            public override Task<string> ShowAuthenticationDialog(AuthenticationType authenticationType) => Task.FromResult<string>(null);
            public override Task<Printer> ShowOfflinePrinterSelectionDialog(List<Printer> printers) => Task.FromResult<Printer>(null);
            /// <summary>
            /// The dialog always answers 99, so a result of 99 means the dialog was opened rather
            /// than a code being chosen without asking.
            /// </summary>
            public override Task<long?> ShowBillingCodeDialog(JobInfo jobInfo) => Task.FromResult<long?>(99);
        }

        // The spooler's answers for the billing code cache: each user's roots.
        class RootsServer : IUserServer
        {
            /// <summary>
            /// Keyed by user name. A user with no entry makes LoadRootBillingCodes throw
            /// KeyNotFoundException from the dictionary indexer.
            /// </summary>
            readonly Dictionary<string, BillingCode[]> roots;
            public RootsServer(Dictionary<string, BillingCode[]> roots) => this.roots = roots;
            public Task<BillingCode[]> LoadRootBillingCodes(BillingCodeRequest request) => Task.FromResult(roots[request.UserName]);
            /// <summary>
            /// Every member except LoadRootBillingCodes throws, so the billing code test fails if
            /// the cache calls anything else.
            /// </summary>
            public Task<bool> Start() => throw new NotSupportedException();
            public void Stop() => throw new NotSupportedException();
            public Task<AuthenticationResult> Authenticate<TCredentials>(string service, TCredentials credentials, bool logCredentials = true) => throw new NotSupportedException();
            public Task<bool> CheckUserName(string userName) => throw new NotSupportedException();
            public Task<BillingCode> LoadBillingCode(BillingCodeRequest request) => throw new NotSupportedException();
            public Task<bool> SelectBillingCode(BillingCodeRequest request) => throw new NotSupportedException();
            public Task<BillingCode[]> LoadRecentlyUsedBillingCodes(BillingCodeRequest request) => throw new NotSupportedException();
            public Task<BillingCode[]> SearchBillingCodes(BillingCodeSearchRequest request) => throw new NotSupportedException();
        }

        readonly string folder = Path.Combine(Path.GetTempPath(), "desktopinterface-" + Guid.NewGuid());
        /// <summary>
        /// Saved before the constructor changes the working directory, so that Dispose can put it
        /// back.
        /// </summary>
        readonly string previousDirectory = Directory.GetCurrentDirectory();
        readonly IWindsorContainer spooler = new WindsorContainer();
        readonly IWindsorContainer desktop = new WindsorContainer();
        readonly IUiProxy uiProxy;
        /// <summary>
        /// The result of uiProxy.Start, run on the thread pool so that the constructor does not
        /// block on the connection; StartUiService waits for it.
        /// </summary>
        readonly Task<bool> uiConnected;
        /// <summary>
        /// The spooler-side handler reads this dictionary at call time, so a test can add users
        /// after construction, as the first test does for "alice" and "bob".
        /// </summary>
        readonly Dictionary<string, BillingCode[]> rootsByUser = new Dictionary<string, BillingCode[]>();
        /// <summary>
        /// Completed by the first ChangeLocation call that arrives; TrySetResult ignores any later
        /// ones.
        /// </summary>
        readonly TaskCompletionSource<string> changedLocation = new TaskCompletionSource<string>();

        /// <summary>
        /// The id, the one-element id array and the "C"+id strings all come from id, so Code(7,
        /// true) carries 7, {7} and "C7"; the last argument is the leaf flag that the billing code
        /// rules check.
        /// </summary>
        static BillingCode Code(long id, bool leaf) => new BillingCode(id, 0, new[] { id }, new[] { "C" + id }, new[] { "" }, "C" + id, "", null, leaf);

        /// <summary>
        /// The constructor's user argument and SafeQUserName carry the same name, so the roots
        /// dictionaries, which are keyed by that name, match whichever of the two the lookup uses.
        /// </summary>
        static JobInfo Job(string user) => new JobInfo(Guid.NewGuid(), "report", 1, "queue", user, Guid.NewGuid(), DateTime.UtcNow, "127.0.0.1") { SafeQUserName = user };

        /// <summary>
        /// Binding to port 0 makes the OS pick an unused loopback port. The listener is stopped
        /// before the port is returned, so the port is only known to be free at that moment.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public DesktopInterfaceTests()
        {
            Directory.CreateDirectory(folder);
            // The doubled braces are escapes in the interpolated string. Both containers are
            // installed in this folder, so the spooler and the desktop see the same
            // desktopInterfacePort. Server discovery is off, and the connection-lost timeout is
            // five seconds.
            File.WriteAllText(Path.Combine(folder, "spooler.config"),
                $"{{ \"desktopInterfacePort\": {FreePort()}, \"serverDiscoveryEnabled\": false, \"connectionLostTimeout\": \"0:0:5\" }}");
            File.WriteAllText(Path.Combine(folder, "locations.config"),
                "{ \"currentLocationId\": \"office\", \"locations\": { \"office\": { \"id\": \"office\", \"name\": \"Office\", \"addresses\": [\"127.0.0.1\"], \"spooling\": true }, \"branch\": { \"id\": \"branch\", \"name\": \"Branch\", \"addresses\": [\"127.0.0.1\"], \"spooling\": true } } }");
            Directory.SetCurrentDirectory(folder);

            // The spooler's side: the desktop endpoint (026) and the calls the spooler relays.
            spooler.AddFacility<Castle.Facilities.TypedFactory.TypedFactoryFacility>();
            spooler.Install(new Configuration.ConfigurationInstaller(), new RemoteProxiesInstaller());
            var services = spooler.Resolve<Ymq.IYmq>().Services;
            // These handlers answer calls that the desktop side sends back to the spooler. They
            // must be registered before uiProxy.Start so that no call arrives unanswered.
            services.Register<BillingCodeRequest, BillingCode[]>("BillingCodeService.loadRootBillingCodes", request => rootsByUser[request.UserName]);
            services.Register<string>("SpoolerService.ChangeLocation", id => changedLocation.TrySetResult(id));
            uiProxy = spooler.Resolve<IUiProxy>();
            uiConnected = Task.Run(() => uiProxy.Start());

            // The desktop client's container, installed as Ui.BootstrapContainer does.
            Eto.Platform.AllowReinitialize = true;
            Eto.Platform.Initialize(new MacPlatform());
            desktop.Install(FromAssembly.Containing<Configuration.ConfigurationInstaller>());
            desktop.Install(FromAssembly.Containing<UiInstaller>());
        }

        public void Dispose()
        {
            // The proxy is stopped before the containers it was resolved from are disposed, and
            // the working directory is restored last.
            uiProxy.Stop();
            desktop.Dispose();
            spooler.Dispose();
            Directory.SetCurrentDirectory(previousDirectory);
        }

        /// <summary>
        /// Builds the UiService from the desktop container's components plus the tray and shutdown
        /// callback the test supplies. It then waits up to 10 seconds for the proxy; a timeout and
        /// a false result both fail the test.
        /// </summary>
        UiService StartUiService(ITrayApp tray, Action shutdown = null)
        {
            var uiService = new UiService(desktop.Resolve<IUserServer>(), desktop.Resolve<IHttpAuthenticationFactory>(), tray,
                desktop.Resolve<Ymq.IServices>(), desktop.Resolve<IDialogProvider>(), shutdown);
            Assert.True(uiConnected.Wait(TimeSpan.FromSeconds(10)) && uiConnected.Result);
            return uiService;
        }

        [Fact]
        public async Task TheSpoolerReachesTheDesktopServicesOverYmq()
        {
            var tray = new RecordingTray();
            var shutdown = new TaskCompletionSource<bool>();
            StartUiService(tray, () => shutdown.TrySetResult(true));
            var user = Environment.UserName;

            // The expected value puts the domain before the user, so in the format "{1}\\{0}" the
            // {0} slot takes the user name and {1} the domain.
            Assert.Equal($"{Environment.UserDomainName}\\{user}", await uiProxy.GetCurrentUserName(user, "{1}\\{0}"));

            rootsByUser["alice"] = new[] { Code(7, leaf: true) };
            // Alice has a single leaf root, so its id 7 comes back without a dialog. Bob has no
            // roots, so the answer is 0.
            Assert.Equal(7L, await uiProxy.GetBillingCodeId(user, Job("alice")));
            rootsByUser["bob"] = new BillingCode[0];
            Assert.Equal(0L, await uiProxy.GetBillingCodeId(user, Job("bob")));

            // The arguments are resource keys; the assertion below expects the localized title
            // "Update" and its message, not the keys.
            await uiProxy.NotifyUser("TrayNotification_UpdateInProgress_Title", "TrayNotification_UpdateInProgress_Message", user, NotificationType.Warning);
            // Polls every 100 ms for at most 50 rounds, about five seconds, and stops as soon as
            // one notification has been recorded.
            for (var waited = 0; waited < 50 && tray.Shown.Count == 0; waited++)
                await Task.Delay(100);
            Assert.Equal(new[] { "Warning: Update: The desktop interface is being updated and will restart." }, tray.Shown);

            // An update starts the new client and then quits.
            var started = Path.Combine(folder, "started");
            // The script only touches a marker file, so its existence later proves the update
            // started the new client.
            File.WriteAllText(Path.Combine(folder, "new-client.sh"), $"#!/bin/sh\ntouch '{started}'\n");
            // The script needs the execute bit before UpdateUi runs it, so the test waits for
            // chmod to finish first.
            System.Diagnostics.Process.Start("chmod", "+x new-client.sh").WaitForExit();
            await uiProxy.UpdateUi(Path.Combine(folder, "new-client.sh"));
            // WhenAny returns shutdown.Task only if the shutdown callback fires within 10 seconds;
            // otherwise the delay wins and Same fails.
            Assert.Same(shutdown.Task, await Task.WhenAny(shutdown.Task, Task.Delay(10000)));
            Assert.True(File.Exists(started));
        }

        [Fact]
        public async Task TheBillingCodeDialogOpensOnlyWhenTheUserHasAChoice()
        {
            // Four cases are checked: no roots gives 0; one leaf root is taken as is (5); one
            // non-leaf root opens the dialog, because a child must still be picked (99); several
            // roots open the dialog (99).
            var roots = new Dictionary<string, BillingCode[]>
            {
                ["none"] = new BillingCode[0],
                ["leaf"] = new[] { Code(5, leaf: true) },
                ["parent"] = new[] { Code(6, leaf: false) },
                ["several"] = new[] { Code(1, leaf: true), Code(2, leaf: true) },
            };
            // The cache is built per user over RootsServer, so this test talks to no spooler at
            // all.
            var caches = new UserBillingCodesCache(user => new BillingCodesCache(new RootsServer(roots), user));
            var dialogs = new AnsweringDialogs(caches, desktop.Resolve<ICommonConfiguration>());

            Assert.Equal(0L, await dialogs.GetBillingCodeId(Job("none")));
            Assert.Equal(5L, await dialogs.GetBillingCodeId(Job("leaf")));
            Assert.Equal(99L, await dialogs.GetBillingCodeId(Job("parent")));
            Assert.Equal(99L, await dialogs.GetBillingCodeId(Job("several")));
        }

        [Fact]
        public void TheProgressWindowListsSevenTitlesThenAnEllipsis()
        {
            // No billing code cache is given, because this test uses only the progress window
            // calls.
            var dialogs = new AnsweringDialogs(null, desktop.Resolve<ICommonConfiguration>());
            var jobs = Enumerable.Range(1, 9).Select(i => new KeyValuePair<Guid, string>(Guid.NewGuid(), "job" + i)).ToList();
            jobs.ForEach(dialogs.AddJobToProgressWindow);
            // With nine jobs added, the window shows job1 to job7 joined by Environment.NewLine,
            // then "\n..." in place of job8 and job9.
            Assert.Equal(string.Join(Environment.NewLine, jobs.Take(7).Select(j => j.Value)) + "\n...", dialogs.Windows.Last());

            // Removing job2 to job9 leaves job1 alone with no ellipsis; removing job1 as well
            // leaves an empty string.
            jobs.Skip(1).ToList().ForEach(dialogs.RemoveJobFromProgressWindow);
            Assert.Equal("job1", dialogs.Windows.Last());
            dialogs.RemoveJobFromProgressWindow(jobs[0]);
            Assert.Equal("", dialogs.Windows.Last());
        }

        [Fact]
        public void TheAzureMethodGetsTheAzureAuthentication()
        {
            var factory = desktop.Resolve<IHttpAuthenticationFactory>();
            Assert.IsType<AzureActiveDirectoryAuthentication>(factory.Create(HttpAuthenticationMethod.AzureActiveDirectory));
        }

        [Fact]
        public void TheTrayShowsTheServiceStatusAndSwitchesLocation()
        {
            var client = desktop.Resolve<ICommunicationClient>();
            StartUiService(new RecordingTray());
            // The using block disposes the tray, and with it its icon, when the test ends.
            using (var tray = new WinFormsTrayApp("title", desktop.Resolve<ILocationConfiguration>(), client, desktop.Resolve<FlexiSpoolerServiceMonitor>(), () => { }))
            {
                // The tray icon is a private field, so reflection is used to reach the icon and
                // its context menu.
                var menu = ((NotifyIcon)typeof(WinFormsTrayApp).GetField("trayIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tray)).ContextMenu;
                // OnPopup is protected; invoking it runs the menu's popup handling, as opening the
                // menu would, before the items are read below.
                typeof(Menu).Assembly.GetType("System.Windows.Forms.ContextMenu").GetMethod("OnPopup", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(menu, new object[] { EventArgs.Empty });

                // No spooler service is installed where the tests run, so the monitor reports "Not
                // installed".
                Assert.Equal("Service status: Not installed", menu.MenuItems[1].Text);
                var locations = menu.MenuItems.Find("Locations", false)[0].MenuItems.Cast<MenuItem>().ToList();
                // The locations are listed by name, and only Office, the current location, is
                // disabled.
                Assert.Equal(new[] { "Branch", "Office" }, locations.Select(l => l.Text));
                Assert.Equal(new[] { true, false }, locations.Select(l => l.Enabled));

                // Windows Forms has put its own synchronization context on this thread, so the test
                // blocks rather than awaits.
                locations[0].PerformClick();
                Assert.True(changedLocation.Task.Wait(10000));
                Assert.Equal("branch", changedLocation.Task.Result);
                tray.ShowNotification("Printed", "Your job is done", NotificationType.Info);
            }
        }
    }
}
