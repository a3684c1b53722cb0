/*
 * Registers the job modifiers with Castle Windsor behind a typed factory, whose component is
 * chosen on each call by JobModifierSelector.
 */
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using JobDeliverer;

namespace JobModifier
{
    public class JobModifierInstaller: IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // The factory interface has no hand-written implementation: Windsor generates one and
            // asks the selector which component type to resolve.
            container.Register(Component.For<IJobModifierFactory>().AsFactory(c=>
               c.SelectedWith(new JobModifierSelector())));
            // Modifiers are transient because each holds per-request state in fields.
            container.Register(Component.For<JobModifier>().LifeStyle.Transient);
            container.Register(Component.For<PclXpsJobModifier>().LifeStyle.Transient);
            container.Register(Component.For<PdfJobModifier>().LifeStyle.Transient);
            container.Register(Component.For<JobModifier3D>().LifeStyle.Transient);
            container.Register(Component.For<IXcptModifier>().ImplementedBy<XcptModifier>());
            // Transient, so each resolved modifier gets its own HeaderModifier, which JobModifier
            // primes per request through Initialize.
            container.Register(Component.For<IHeaderModifier>().ImplementedBy<HeaderModifier>().LifeStyle.Transient);
            container.Register(Component.For<IHeaderModificationFactory>().ImplementedBy<HeaderModificationFactory>());
        }
    }
}
