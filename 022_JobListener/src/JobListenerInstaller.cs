/*
 * Registers the listener's components with the Windsor container. Each LPR and legacy-client
 * handler is transient, so the two typed factories hand out a fresh instance per request.
 * IJobListener keeps Windsor's default lifestyle.
 */
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using JobReceiver;

namespace JobListener
{
    public class JobListenerInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(Component.For<LprHandler>().LifeStyle.Transient);
            container.Register(Component.For<LegacyClientHandler>().LifeStyle.Transient);
            container.Register(Component.For<ILprHandlerFactory>().AsFactory());
            container.Register(Component.For<ILegacyClientHandlerFactory>().AsFactory());
            container.Register(Component.For<IJobListener>().ImplementedBy<JobListener>());
        }
    }
}
