/*
 * Registers the job receiver and the 3D job analyser with the Windsor container, which builds them
 * and supplies their constructor dependencies.
 */
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace JobReceiver
{
    public class JobReceiverInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(Component.For<IJobReceiver>().ImplementedBy<JobReceiver>());
            container.Register(Component.For<IJobAnalyzer3D>().ImplementedBy<JobAnalyzer3D>());
        }
    }
}
