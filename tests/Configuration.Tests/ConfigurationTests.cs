/*
 * Builds a Windsor container from a local remote provider and ConfigurationInstaller, then checks
 * how the typed configuration interfaces combine values from local JSON files, the remote provider
 * and defaults. The constructor writes spooler.config and locations.config into a fresh temp
 * folder and makes it the current directory, so the files are found by relative path; Dispose
 * restores the directory and deletes the folder. Parallelization is off for the assembly because
 * the current directory is shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Configuration;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Configuration.Tests
{
    public class ConfigurationTests : IDisposable
    {
        readonly string previousDirectory = Directory.GetCurrentDirectory();
        readonly string folder = Path.Combine(Path.GetTempPath(), "configuration-" + Guid.NewGuid());

        /// <summary>
        /// Starts successfully, is never offline, and returns a copy of Values, so a test sets
        /// remote values before anything is resolved.
        /// </summary>
        class Controller : IRemoteConfigurationProvider
        {
            public Dictionary<string, string> Values = new Dictionary<string, string>();
            public Task<bool> Start() => Task.FromResult(true);
            public void Stop() { }
            public Task<Dictionary<string, string>> GetConfiguration() => Task.FromResult(new Dictionary<string, string>(Values));
            public bool OfflineMode => false;
        }

        public ConfigurationTests()
        {
            Directory.CreateDirectory(folder);
            // jobStorePath, SQLPRPrt and spoolerCleanerSchedule are also set remotely in the first
            // test, so which side wins shows the override rule; the schedule text here must lose.
            File.WriteAllText(Path.Combine(folder, "spooler.config"),
                "{ \"jobStorePath\": \"jobs/store\", \"SQLPRPrt\": 1515, \"spoolerCleanerSchedule\": \"local is ignored\", \"lprEncoding\": \"utf-8\", \"serverSpoolerAddresses\": [\"10.0.0.1\"] }");
            File.WriteAllText(Path.Combine(folder, "locations.config"),
                "{ \"currentLocationId\": \"office\", \"locations\": { \"office\": { \"id\": \"office\", \"name\": \"Office\", \"addresses\": [\"127.0.0.1\"], \"spooling\": true } } }");
            // Done last, once both files exist.
            Directory.SetCurrentDirectory(folder);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(previousDirectory);
            Directory.Delete(folder, true);
        }

        IWindsorContainer Install(Controller controller)
        {
            var container = new WindsorContainer();
            // The provider is registered before the installer runs so that the components it
            // installs can resolve it from the container.
            container.Register(Component.For<IRemoteConfigurationProvider>().Instance(controller));
            container.Install(new ConfigurationInstaller());
            return container;
        }

        [Fact]
        public void TypedAdapterReadsLocalRemoteAndDefaultValuesByTheOverrideRule()
        {
            var controller = new Controller();
            controller.Values["spoolerCleanerSchedule"] = "0 0/5 * * * ?";
            controller.Values["jobReplication"] = "SHARED_FOLDER";
            controller.Values["replicationSharedFolder"] = @"\\server\jobs";
            controller.Values["replicationSharedFolderCredentials"] = "printer|secret";
            controller.Values["jobStorePath"] = "remote/store";
            controller.Values["SQLPRPrt"] = "2525";
            controller.Values["configurationUpdateInterval"] = "0:30:0";  // set by the controller only
            var container = Install(controller);

            var jobStore = container.Resolve<IJobStoreConfiguration>();
            Assert.Equal("jobs/store", jobStore.Path);                  // overridable: local wins
            Assert.Equal("0 0/5 * * * ?", jobStore.SpoolerCleanerSchedule); // not overridable: remote wins
            Assert.Equal(JobReplication.SharedFolder, jobStore.JobReplication);
            // The UNC path from the remote side is expected back with forward slashes.
            Assert.Equal("//server/jobs", jobStore.ReplicationSharedFolder);
            // The credential string is split at the bar into user name and password.
            Assert.Equal("printer", jobStore.ReplicationSharedFolderCredentials.UserName);
            Assert.Equal("secret", jobStore.ReplicationSharedFolderCredentials.Password);
            Assert.Equal("receiving", jobStore.ReceivingFolder);            // default
            Assert.Equal(65536, jobStore.BufferSize);
            Assert.NotEqual(Guid.Empty, jobStore.SpoolerId);                // generated and written back
            // The generated id is written into spooler.config, and the file still shows the local
            // jobStorePath, so the write-back keeps the keys already there.
            Assert.Equal(jobStore.SpoolerId, Guid.Parse((string)JObject.Parse(File.ReadAllText("spooler.config"))["spoolerId"]));
            Assert.Equal("jobs/store", (string)JObject.Parse(File.ReadAllText("spooler.config"))["jobStorePath"]);

            var receive = container.Resolve<IReceiveConfiguration>();
            // 1515 is the local SQLPRPrt, so the remote 2525 does not override it.
            Assert.Equal(1515, receive.Port);
            Assert.Equal(Encoding.UTF8.WebName, receive.LprEncoding.WebName);
            // Neither file nor remote sets these, so the defaults apply: a 5 second notification
            // window and plain Ymq encryption.
            Assert.Equal(TimeSpan.FromSeconds(5), container.Resolve<IConfiguration>().NotificationWindowTimeout);
            Assert.Equal(new[] { "10.0.0.1" }, container.Resolve<IConfiguration>().ServerSpoolerAddresses);
            Assert.Equal(Ymq.Encryption.Plain, container.Resolve<IYmqConfiguration>().Encryption);
        }

        [Fact]
        public void RequiredKeyWithoutAnyValueIsRefused()
        {
            var container = Install(new Controller());
            // previewResolution has no local, remote or default value, so reading the property
            // throws, and the message names the key in brackets.
            var error = Assert.Throws<ArgumentException>(() => container.Resolve<IConfiguration>().PreviewResolution);
            Assert.Contains("[previewResolution]", error.Message);
        }

        [Fact]
        public void LocationsAreReadFromTheirFile()
        {
            var locations = Install(new Controller()).Resolve<ILocationConfiguration>();
            Assert.Equal("office", locations.CurrentLocationId);
            Assert.True(locations.Current.Spooling);
            Assert.Equal(new[] { "127.0.0.1" }, locations.Current.Addresses);

            // A subnet entry is kept under the empty GUID, and so is the current id it sets.
            var current = new Dictionary<string, string> { ["current"] = "true", ["spooling"] = "false" };
            // The entry's properties mark it current and not spooling.
            locations.Update(new List<Contracts.NetworkEntry> { new Contracts.NetworkEntry("10.1.0.0/16", "Branch", new[] { "10.1.0.5" }, Contracts.NetworkEntryType.Subnet, current) });
            Assert.Equal(Guid.Empty.ToString(), locations.CurrentLocationId);
            Assert.Equal("Branch", locations.Current.Name);
        }

        [Fact]
        public void CredentialsWithoutSeparatorAreEmpty()
        {
            // Without a bar the user name is empty, and only the first bar separates, so the rest,
            // bars included, stays in the password.
            Assert.Equal("", Credentials.Parse("no-separator").UserName);
            Assert.Equal("a|b", Credentials.Parse("user|a|b").Password);
        }
    }
}
