// Stand-in for Topshelf (not served): runs the service in the console. The working directory is
// the program's folder, as under the service host; the service stops on Ctrl+C, on a "stop" line
// on standard input, or when it asks to stop itself. Installing the
// service and its recovery settings mean nothing here.
using System;
using System.IO;
using System.Threading;

namespace Topshelf
{
    public enum TopshelfExitCode
    {
        Ok = 0,
        ServiceControlRequestFailed = 1
    }

    public interface HostControl
    {
        void Stop();
    }

    public interface ServiceControl
    {
        bool Start(HostControl hostControl);
        bool Stop(HostControl hostControl);
    }

    public class ServiceRecoveryConfigurator
    {
        public ServiceRecoveryConfigurator OnCrashOnly() => this;
        public ServiceRecoveryConfigurator RestartService(int delayInMinutes) => this;
    }

    public class HostConfigurator
    {
        internal Func<ServiceControl> CreateService;

        public void Service<T>() where T : class, ServiceControl, new() => CreateService = () => new T();
        public void UseLinuxIfAvailable() { }
        public void SetDisplayName(string name) { }
        public void SetServiceName(string name) { }
        public void SetDescription(string description) { }
        public void EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configure) => configure(new ServiceRecoveryConfigurator());
    }

    public static class HostFactory
    {
        class Host : HostControl
        {
            public readonly ManualResetEventSlim Stopping = new ManualResetEventSlim();
            public void Stop() => Stopping.Set();
        }

        public static TopshelfExitCode Run(Action<HostConfigurator> configure)
        {
            var configurator = new HostConfigurator();
            configure(configurator);
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

            var host = new Host();
            var service = configurator.CreateService();
            if (!service.Start(host))
                return TopshelfExitCode.ServiceControlRequestFailed;

            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; host.Stop(); };
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    if (line.Trim() == "stop")
                        host.Stop();
            }) { IsBackground = true }.Start();

            host.Stopping.Wait();
            return service.Stop(host) ? TopshelfExitCode.Ok : TopshelfExitCode.ServiceControlRequestFailed;
        }
    }
}
