/*
 * Builds the job delivery and job modifier components in their own Windsor container, inside a
 * temporary working folder. The configuration files are written there and the remote configuration
 * is answered in-process before any installer runs. Static helpers build print requests and jobs
 * with test defaults, and Modify runs a job through the modifier the factory picks, returning that
 * modifier's type and the bytes it wrote. Dispose disposes the container and restores the previous
 * working directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Common;
using Configuration;
using Contracts;
using JobDeliverer;
using JobModifier;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JobDeliverer.Tests
{
    /// <summary>
    /// The delivery components as the spooler installs them, in a temporary working folder, with
    /// the controller's values in a fake remote provider.
    /// </summary>
    public sealed class Delivery : IDisposable
    {
        readonly string previousDirectory = Directory.GetCurrentDirectory();
        readonly string folder = Path.Combine(Path.GetTempPath(), "delivery-" + Guid.NewGuid());
        public readonly IWindsorContainer Container = new WindsorContainer();

        /// <summary>
        /// Starts successfully, is never offline and always returns the same two configuration
        /// values.
        /// </summary>
        class Controller : IRemoteConfigurationProvider
        {
            public Task<bool> Start() => Task.FromResult(true);
            public void Stop() { }
            public Task<Dictionary<string, string>> GetConfiguration() =>
                Task.FromResult(new Dictionary<string, string> { { "internalLdapReplaceAtChar", "_" }, { "mpsConvertorPass", "" } });
            public bool OfflineMode => false;
        }

        /// <summary>
        /// The bufferSize argument goes into spooler.config (4096 unless given). The files and the
        /// working directory are set before Install so that the configuration installer finds them.
        /// </summary>
        public Delivery(int bufferSize = 4096)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "spooler.config"), $"{{ \"bufferSize\": {bufferSize} }}");
            File.WriteAllText(Path.Combine(folder, "locations.config"), "{ \"currentLocationId\": \"here\", \"locations\": { \"here\": { \"id\": \"here\", \"addresses\": [] } } }");
            Directory.SetCurrentDirectory(folder);
            Container.AddFacility<TypedFactoryFacility>();
            // The remote provider and the serializer are registered before the installers, so the
            // components those installers add can depend on them.
            Container.Register(Component.For<IRemoteConfigurationProvider>().Instance(new Controller()));
            Container.Register(Component.For<IIndentedSerializer>().Instance(new RemoteProxies.JsonSerializer()));
            Container.Install(new ConfigurationInstaller(), new JobDelivererInstaller(), new JobModifierInstaller());
        }

        public static PrintRequest Request(PrinterVendor vendor, DeliveryMethod method = DeliveryMethod.Raw, int port = 9100, FinishingOptions options = null,
            Tag[] tags = null, string title = "Report", string user = "alice", VendorSpecifics vendorSpecifics = null, bool is3D = false)
        {
            var job = new PrintJob(42, Guid.NewGuid(), title, Guid.NewGuid(), options ?? new FinishingOptions(), vendorSpecifics);
            var printer = new Printer("127.0.0.1", port, vendor, method, "printer", "office", false, "utf-8", null, tags ?? new Tag[0]);
            return is3D ? new PrintRequest3D("r1", job, new User(user, "Alice A."), printer) : new PrintRequest("r1", job, new User(user, "Alice A."), printer);
        }

        public static Job Job(string data, params JobLanguage[] languages) => Job(Encoding.UTF8.GetBytes(data), languages);

        public static Job Job(byte[] data, params JobLanguage[] languages)
        {
            // The job size is data.Length, and the properties start from the defaults for the
            // given languages.
            var info = new JobInfo(Guid.NewGuid(), "Report", data.Length, "queue", "alice", Guid.Empty, DateTime.UtcNow, "host")
            {
                JobLanguages = new List<JobLanguage>(languages),
                Properties = PrintJobProperties.WithDefaults(new List<JobLanguage>(languages))
            };
            return new Job(info, new MemoryStream(data));
        }

        /// <summary>
        /// The job as the modifier the factory picks writes it, after the job info is applied to
        /// the request as the deliverer does.
        /// </summary>
        public async Task<Tuple<Type, byte[]>> Modify(PrintRequest request, Job job)
        {
            // This changes the request passed in, so the caller sees the applied job info
            // afterwards.
            request.PrintJob.Apply(job.Info);
            var factory = Container.Resolve<IJobModifierFactory>();
            var modifier = factory.Create(request, job);
            var output = new MemoryStream();
            try
            {
                // Each buffer the modifier emits is appended in order, so the result is its whole
                // output.
                await modifier.Modify(request, job.Data, buffer => output.Write(buffer, 0, buffer.Length));
                return Tuple.Create(modifier.GetType(), output.ToArray());
            }
            finally
            {
                // Runs even when Modify throws: the modifier is disposed and then released back to
                // the typed factory.
                modifier.Dispose();
                factory.Release(modifier);
            }
        }

        /// <summary>
        /// Decodes the modified bytes as UTF-8 for tests that compare text.
        /// </summary>
        public async Task<string> ModifiedText(PrintRequest request, Job job) => Encoding.UTF8.GetString((await Modify(request, job)).Item2);

        public void Dispose()
        {
            Container.Dispose();
            Directory.SetCurrentDirectory(previousDirectory);
        }
    }
}
