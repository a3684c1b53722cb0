/*
 * Registers the file trigger, the update downloader and the update trigger with the Windsor
 * container, so the container builds them and supplies their dependencies.
 */
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Common;

namespace Spooler
{
    public class SpoolerInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(Component.For<FileTrigger>());
            // A single component registration serves both IUpdateDownloader and IEventReporter, so
            // both services resolve to UpdateDownloader.
            container.Register(Component.For<IUpdateDownloader, IEventReporter>().ImplementedBy<UpdateDownloader>());
            container.Register(Component.For<UpdateTrigger>());
        }
    }
}
