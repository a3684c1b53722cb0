/*
 * Registers the deliverer and a Windsor typed factory for job printers, with all three printer
 * implementations as transient components, so every Create call gets a fresh instance with its own
 * connection state. JobPrinterSelector picks the component by name, and Windsor's default
 * component name is the implementation's full type name.
 */
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Services;

namespace JobDeliverer
{
    public class JobDelivererInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(
                Component.For<IJobDeliverer>().ImplementedBy<JobDeliverer>());

            container.Register(
                Component.For<IJobPrinterFactory>().AsFactory(c => c.SelectedWith(new JobPrinterSelector())));

            container.Register(
                Component.For<IJobPrinter>().ImplementedBy<RawJobPrinter>().LifeStyle.Transient);

            container.Register(
                Component.For<IJobPrinter>().ImplementedBy<IppJobPrinter>().LifeStyle.Transient);

            container.Register(
                Component.For<IJobPrinter>().ImplementedBy<IppsJobPrinter>().LifeStyle.Transient);
        }
    }
}
