/*
 * Registers the spooler's components with a Castle Windsor container so they can be resolved by
 * interface.
 */
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Configuration;
using JobReceiver;
using NLog;
using Ymq;
using Spooler;
using Logger = NLog.Logger;

namespace Services
{
    public class ServicesInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, Castle.MicroKernel.SubSystems.Configuration.IConfigurationStore store)
        {
            // A single SpoolerService registration serves both ISpoolerService and IPrinter, so
            // both interfaces resolve to the same singleton.
            container.Register(Component.For<ISpoolerService, IPrinter>().ImplementedBy<SpoolerService>());
            container.Register(Component.For<IPreviewRenderer>().ImplementedBy<PreviewRenderer>());
            container.Register(Component.For<IOfflinePrinter>().ImplementedBy<OfflinePrinter>());
            // Transient, so each resolution creates a new controller, unlike the other
            // registrations, which use Windsor's default singleton lifestyle.
            container.Register(Component.For<HttpServiceController>().LifestyleTransient());
            container.Register(Component.For<RicohConnector>());
        }
    }
}
