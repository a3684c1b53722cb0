/*
 * Registers the job store components with Castle Windsor. CronTrigger is transient, so each
 * resolve gets its own instance and timer; the other registrations keep Windsor's default
 * singleton lifestyle.
 */
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using DocumentStore;

namespace JobStores
{
	public class JobStoreInstaller : IWindsorInstaller
	{
		public void Install(IWindsorContainer container, IConfigurationStore store)
		{
            container.Register(
                Component.For<CronTrigger>().LifestyleTransient());

			container.Register(
				Component.For<IJobCleaner>().ImplementedBy<JobCleaner>());

			container.Register(
				Component.For<IDocumentStoreFactory>().ImplementedBy<DocumentStoreFactory>());

			container.Register(
				Component.For<IJobStore>().ImplementedBy<JobStore>());
		}
	}
}
