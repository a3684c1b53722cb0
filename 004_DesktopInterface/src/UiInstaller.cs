/*
 * Registers the desktop client's services in a Windsor container: a spooler service monitor,
 * billing code caches, a dialog provider chosen by platform, the messaging connection, spooler
 * proxies and an HTTP authentication factory. The messaging connection is built from configuration
 * resolved from this same container, so those configuration components must already be registered
 * when Install runs.
 */
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Common;
using Configuration;
using DesktopInterface.BillingCodes;
using DesktopInterface.Providers;
using Eto;
using RemoteProxies;
using System;
using Ymq;

namespace DesktopInterface
{
    public class UiInstaller : IWindsorInstaller
    {

        #region IWindsorInstaller implementation

        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.AddFacility<TypedFactoryFacility>();
            container.Register(Component.For<FlexiSpoolerServiceMonitor>().Instance(new FlexiSpoolerServiceMonitor(ConfigurationConstants.FlexiSpoolerServiceName)));
            // Transient, so each resolve gets a new BillingCodesCache, while the user cache below
            // keeps Windsor's default singleton lifestyle.
            container.Register(Component.For<IBillingCodesCache>().ImplementedBy<BillingCodesCache>().LifestyleTransient());
            container.Register(Component.For<IUserBillingCodesCache>().ImplementedBy<UserBillingCodesCache>());

            // The WinForms backend gets the Windows dialog provider; any other Eto backend gets
            // the Mac one.
            if (Eto.Platform.Detect.IsWinForms)
            {
                container.Register(Component.For<IDialogProvider>().ImplementedBy<WindowsDialogProvider>());
            }
            else
            {
                container.Register(Component.For<IDialogProvider>().ImplementedBy<MacDialogProvider>());
            }

            var clientConfiguration = container.Resolve<IConfiguration>();
            var ymqConfiguration = container.Resolve<IYmqConfiguration>();

            SecuritySettings securitySettings = null;
            // With Encryption.None the security settings stay null and the connection is created
            // without them.
            if (ymqConfiguration.Encryption != Encryption.None)
            {
                securitySettings = new SecuritySettings(ymqConfiguration.CertificateThumbprint, ymqConfiguration.CertificateStore, ymqConfiguration.ValidateServerCertificateHost, ymqConfiguration.Encryption);
            }
            // The span passed here is twice the configured connection-lost timeout, so 30 seconds
            // configured gives 60 seconds.
            var ymq = new Ymq.Ymq(new ConnectionSettings(Environment.UserName, "Client", securitySettings, TimeSpan.FromTicks(2 * clientConfiguration.ConnectionLostTimeout.Ticks)));

            container.Register(Component.For<IYmq>().Instance(ymq));

            // One SpoolerProxy component serves both interfaces.
            container.Register(Component.For<IRemoteConfigurationProvider, IUserServer>().ImplementedBy<SpoolerProxy>());
            container.Register(Component.For<IServices>().Instance(ymq.Services));
            container.Register(Component.For<ICommunicationClient>().ImplementedBy<CommunicationClient>());

            // No implementation is written for this factory; Windsor generates it, and the
            // selector picks which component each call returns.
            container.Register(Component.For<IHttpAuthenticationFactory>().AsFactory(c => c.SelectedWith(new HttpAuthenticationSelector())));
            container.Register(Component.For<AzureActiveDirectoryAuthentication>());
        }

        #endregion
    }
}
