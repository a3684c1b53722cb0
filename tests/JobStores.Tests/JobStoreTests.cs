/*
 * Exercises the job store and its cleaner as wired by the real installers. Container registers a
 * fake configuration provider, a fake job list and a JSON serializer, then installs
 * ConfigurationInstaller and JobStoreInstaller. Each test runs in a fresh temporary folder, which
 * the constructor fills with spooler.config and locations.config and makes the current directory;
 * Dispose restores the old directory and deletes the folder. Tests set controller values before
 * calling Container or JobStore, write jobs with Store, and then check the files on disk. Parallel
 * runs are turned off for the assembly because the current directory is shared by the whole
 * process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Configuration;
using Contracts;
using JobStores;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JobStores.Tests
{
    /// <summary>
    /// xUnit builds one instance per test, so every test gets its own folder, controller values and
    /// job list.
    /// </summary>
    public class JobStoreTests : IDisposable
    {
        readonly string previousDirectory = Directory.GetCurrentDirectory();
        /// <summary>
        /// The Guid suffix keeps the folders of separate runs apart.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "jobstore-" + Guid.NewGuid());
        /// <summary>
        /// store and share lie inside folder, so Dispose removes them with it.
        /// </summary>
        readonly string store;
        readonly string share;
        readonly Controller controller = new Controller();
        readonly JobList jobList = new JobList();

        class Controller : IRemoteConfigurationProvider
        {
            /// <summary>
            /// GetConfiguration hands back this dictionary itself, not a copy.
            /// </summary>
            public Dictionary<string, string> Values = new Dictionary<string, string>();
            public Task<bool> Start() => Task.FromResult(true);
            public void Stop() { }
            public Task<Dictionary<string, string>> GetConfiguration() => Task.FromResult(Values);
            public bool OfflineMode => false;
        }

        class JobList : IJobListProvider
        {
            public List<Guid> Jobs = new List<Guid>();
            public Task<bool> Start() => Task.FromResult(true);
            public void Stop() { }
            /// <summary>
            /// providerId is ignored; the copy of Jobs holds the ids the controller still keeps.
            /// </summary>
            public Task<List<Guid>> GetJobList(string providerId) => Task.FromResult(new List<Guid>(Jobs));
            /// <summary>
            /// "spoc" matches the ControllerInfo("spoc") used by the tests and the controller-spoc
            /// folder of the old layout.
            /// </summary>
            public Task<string> GetSpocId() => Task.FromResult("spoc");
        }

        class Serializer : DocumentStore.IDataSerializer
        {
            /// <summary>
            /// Byte arrays pass through raw in both directions, which the preview round trip relies
            /// on; anything else is JSON in UTF-8.
            /// </summary>
            public byte[] Serialize(object data) => data as byte[] ?? Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data));
            public T Deserialize<T>(byte[] data) => typeof(T) == typeof(byte[]) ? (T)(object)data : JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(data));
        }

        public JobStoreTests()
        {
            store = Path.Combine(folder, "JobStore");
            share = Path.Combine(folder, "share");
            Directory.CreateDirectory(folder);
            // The Replace turns the doubled backslashes of JSON-escaped Windows paths into single
            // ones; paths without backslashes are left as they are.
            File.WriteAllText(Path.Combine(folder, "spooler.config"), JsonConvert.SerializeObject(new { jobStorePath = store }).Replace(@"\\", @"\"));
            File.WriteAllText(Path.Combine(folder, "locations.config"),
                "{ \"currentLocationId\": \"here\", \"locations\": { \"here\": { \"id\": \"here\", \"addresses\": [\"127.0.0.1\"], \"spooling\": true } } }");
            Directory.SetCurrentDirectory(folder);
            controller.Values["jobReplication"] = "NONE";
            controller.Values["replicationSharedFolder"] = share;
            controller.Values["replicationSharedFolderCredentials"] = "";
            // In this six-field, seconds-first form the schedule fires every second, so the
            // cleaner test sees a run within its wait.
            controller.Values["spoolerCleanerSchedule"] = "0/1 * * * * ?";
        }

        public void Dispose()
        {
            // The old directory is restored first so that the folder being deleted is no longer
            // the current directory.
            Directory.SetCurrentDirectory(previousDirectory);
            Directory.Delete(folder, true);
        }

        IWindsorContainer Container()
        {
            var container = new WindsorContainer();
            // The fakes are registered before Install, so the installed components resolve these
            // instances.
            container.Register(Component.For<IRemoteConfigurationProvider>().Instance(controller));
            container.Register(Component.For<IJobListProvider>().Instance(jobList));
            container.Register(Component.For<DocumentStore.IDataSerializer>().Instance(new Serializer()));
            container.Install(new ConfigurationInstaller(), new JobStoreInstaller());
            return container;
        }

        IJobStore JobStore()
        {
            var jobStore = Container().Resolve<IJobStore>();
            // By the time this returns, an old folder layout has been migrated, as
            // OldFolderLayoutIsMigratedToTheFlatOne shows.
            Assert.True(jobStore.Initialize());
            return jobStore;
        }

        /// <summary>
        /// ASCII gives one byte per character, so data.Length is both the number of bytes written
        /// and the saved Size; for example, "%!PS job" is 8.
        /// </summary>
        static async Task Store(IJobStore jobStore, Guid id, string data, string controllerId = null)
        {
            using (var stream = jobStore.Create(id))
                await stream.WriteAsync(Encoding.ASCII.GetBytes(data), 0, data.Length);
            await jobStore.Save(id, new JobInfo(id, "report", data.Length, "queue", "alice", Guid.Empty, DateTime.UtcNow, "127.0.0.1"));
            if (controllerId != null)
                await jobStore.Save(id, new ControllerInfo(controllerId));
        }

        [Fact]
        public async Task SavedJobAndInfoLoadBack()
        {
            var jobStore = JobStore();
            var id = Guid.NewGuid();
            await Store(jobStore, id, "%!PS job");
            // A new job with no controller yet is reported as receiving.
            Assert.Equal(new[] { id }, jobStore.GetReceivingJobs());
            await jobStore.Save(id, new ControllerInfo("spoc"));
            await jobStore.SaveJobPreview(id, new byte[] { 137, 80 });

            using (var reader = new StreamReader(jobStore.Open(id)))
                Assert.Equal("%!PS job", reader.ReadToEnd());
            var info = await jobStore.Load<JobInfo>(id);
            Assert.Equal("report", info.Title);
            Assert.Equal(8, info.Size);
            Assert.Equal(8, jobStore.GetDataFileSize(id));
            Assert.Equal(new byte[] { 137, 80 }, await jobStore.LoadJobPreview(id));
            // Once a ControllerInfo is saved, the job no longer counts as receiving, and TrySave
            // refuses a second controller.
            Assert.Empty(jobStore.GetReceivingJobs());
            Assert.False(await jobStore.TrySave(id, new ControllerInfo("other")));
        }

        [Fact]
        public async Task SharedJobIsCopiedToTheReplicationFolderAndReadFromItWhenLocalIsGone()
        {
            controller.Values["jobReplication"] = "SHARED_FOLDER";
            var jobStore = JobStore();
            var id = Guid.NewGuid();
            await Store(jobStore, id, "PCL data");

            // Share copies the data as .job and the info as .jobinfo into the share folder.
            await jobStore.Share(id);

            Assert.Equal("PCL data", File.ReadAllText(Path.Combine(share, id + ".job")));
            Assert.True(File.Exists(Path.Combine(share, id + ".jobinfo")));
            // With the local data file deleted, Open still returns the content, read from the
            // share.
            File.Delete(Path.Combine(store, id + ".job"));
            using (var reader = new StreamReader(jobStore.Open(id)))
                Assert.Equal("PCL data", reader.ReadToEnd());
        }

        [Fact]
        public async Task OldFolderLayoutIsMigratedToTheFlatOne()
        {
            // The old layout keeps owned jobs under controller-<id> and receiving jobs under
            // receiving. The files are written before JobStore so that Initialize finds them.
            var owned = Guid.NewGuid();
            var receiving = Guid.NewGuid();
            Directory.CreateDirectory(Path.Combine(store, "controller-spoc"));
            Directory.CreateDirectory(Path.Combine(store, "receiving"));
            File.WriteAllText(Path.Combine(store, "controller-spoc", owned + ".job"), "owned");
            File.WriteAllText(Path.Combine(store, "receiving", receiving + ".job"), "receiving");

            var jobStore = JobStore();

            // The owner is taken from the old folder's name.
            Assert.Equal("spoc", (await jobStore.Load<ControllerInfo>(owned)).Id);
            Assert.True(jobStore.Contains(receiving));
            Assert.Equal(new[] { receiving }, jobStore.GetReceivingJobs());
            Assert.False(Directory.Exists(Path.Combine(store, "controller-spoc")));
            Assert.False(Directory.Exists(Path.Combine(store, "receiving")));
        }

        [Fact]
        public async Task DeletedJobLeavesNoFiles()
        {
            var jobStore = JobStore();
            var id = Guid.NewGuid();
            await Store(jobStore, id, "data", "spoc");

            Assert.True(await jobStore.DeleteJob(id));

            // The data, info and controller files all go, while the store folder itself stays,
            // since GetFiles would throw otherwise.
            Assert.Empty(Directory.GetFiles(store));
        }

        [Fact]
        public async Task CleanerRemovesOldJobsTheControllerNoLongerHoldsAndKeepsTheOthers()
        {
            var container = Container();
            var jobStore = container.Resolve<IJobStore>();
            Assert.True(jobStore.Initialize());
            // listed is still held by the controller, dropped is not, foreign belongs to another
            // controller, and recent is new; only dropped should be removed.
            Guid listed = Guid.NewGuid(), dropped = Guid.NewGuid(), foreign = Guid.NewGuid(), recent = Guid.NewGuid();
            await Store(jobStore, listed, "a", "spoc");
            await Store(jobStore, dropped, "b", "spoc");
            await Store(jobStore, foreign, "c", "another controller");
            await Store(jobStore, recent, "d", "spoc");
            // All files except recent's are backdated six minutes.
            foreach (var file in Directory.GetFiles(store).Where(f => !f.Contains(recent.ToString())))
                File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(-6));
            jobList.Jobs.Add(listed);

            using (var cleaner = container.Resolve<IJobCleaner>())
            {
                Assert.True(await cleaner.Initialize());
                // Polls up to 100 times at 100 ms, about ten seconds, until dropped is gone and
                // cleaner.time exists. On timeout the loop just ends, and the asserts below fail.
                for (var waited = 0; waited < 100 && (jobStore.Contains(dropped) || !File.Exists("cleaner.time")); waited++)
                    Thread.Sleep(100);
            }

            Assert.False(jobStore.Contains(dropped));
            Assert.True(jobStore.Contains(listed));
            Assert.True(jobStore.Contains(foreign));
            Assert.True(jobStore.Contains(recent));
            Assert.True(File.Exists("cleaner.time"));
        }

        [Fact]
        public async Task CleanerRunMissedWhileStoppedHappensRightAfterStart()
        {
            // This schedule runs hourly at minute zero, so no regular run falls inside the test's
            // wait.
            controller.Values["spoolerCleanerSchedule"] = "0 0 * * * ?";
            // A last-run time two hours back means at least one hourly run was missed, and the
            // cleaner is expected to catch up right after Initialize.
            File.WriteAllText("cleaner.time", DateTime.UtcNow.AddHours(-2).ToString("G"));
            var container = Container();
            var jobStore = container.Resolve<IJobStore>();
            Assert.True(jobStore.Initialize());
            var dropped = Guid.NewGuid();
            await Store(jobStore, dropped, "b", "spoc");
            foreach (var file in Directory.GetFiles(store))
                File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(-6));

            using (var cleaner = container.Resolve<IJobCleaner>())
            {
                Assert.True(await cleaner.Initialize());
                for (var waited = 0; waited < 100 && jobStore.Contains(dropped); waited++)
                    Thread.Sleep(100);
            }

            Assert.False(jobStore.Contains(dropped));
        }
    }
}
