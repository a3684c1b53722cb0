/*
 * Registers the remote-proxy services in a Windsor container, building the YMQ connection settings
 * from the spooler configuration first. IConfiguration and IYmqConfiguration must therefore
 * already be resolvable when Install runs. One JsonSerializer instance is shared by the YMQ
 * component and the three serializer registrations.
 */
namespace RemoteProxies
{
    using Castle.Windsor;
    using Ymq;
    using Configuration;
    using Castle.MicroKernel.Registration;
    using Common;
    using JobStores;
    using System;
    using SpoolerInterface;

    public class RemoteProxiesInstaller : Castle.MicroKernel.Registration.IWindsorInstaller
    {
        public void Install(IWindsorContainer container, Castle.MicroKernel.SubSystems.Configuration.IConfigurationStore store)
        {
            var configuration = container.Resolve<IConfiguration>();
            var serializer = new JsonSerializer();

            string identity = configuration.IsServer ? "ServerSpooler" : "ClientSpooler";
            var ymqConfiguration = container.Resolve<IYmqConfiguration>();
            // Security settings are built only when encryption is enabled; otherwise null is
            // passed on.
            SecuritySettings securitySettings = null;
            if (ymqConfiguration.Encryption != Encryption.None)
                securitySettings = new SecuritySettings(ymqConfiguration.CertificateThumbprint, ymqConfiguration.CertificateStore, ymqConfiguration.ValidateServerCertificateHost, ymqConfiguration.Encryption);

            // The timeout given to YMQ is twice ConnectionLostTimeout, so 5 s becomes 10 s.
            var connectionSettings = new ConnectionSettings(configuration.SpoolerId.ToString(), identity, securitySettings, TimeSpan.FromTicks(2 * configuration.ConnectionLostTimeout.Ticks));
            container.Register(Component.For<IYmq>().ImplementedBy<global::Ymq.Ymq>()
                .DependsOn(Dependency.OnValue<ConnectionSettings>(connectionSettings),
                    Dependency.OnValue<IDataSerializer>(serializer)));

            container.Register(Component.For<IServerCache>().ImplementedBy<ServerCache>());

            // Under Windsor's default singleton lifestyle, one ServerProxy instance serves all
            // five interfaces.
            container.Register(Component.For<IServerProxy, IJobListProvider, IPrintNotifier, Configuration.IRemoteConfigurationProvider, IUserServer>().ImplementedBy<ServerProxy>());
            container.Register(Component.For<IUiProxy>().ImplementedBy<UiProxy>());
            container.Register(Component.For<IIndentedSerializer, IDataSerializer, DocumentStore.IDataSerializer>().Instance(serializer));
            // Transient, so each resolution gets a new HttpClient.
            container.Register(Component.For<HttpClient>().LifestyleTransient());
            container.Register(Component.For<IHttpCluster>().ImplementedBy<HttpCluster>());
            container.Register(Component.For<ICommunicationClient>().ImplementedBy<CommunicationClient>());
            container.Register(Component.For<IServerLocator>().ImplementedBy<ServerLocator>());
            container.Register(Component.For<IRestCluster>().ImplementedBy<RestCluster>());
            container.Register(Component.For<Dhcp>());
        }
    }
}
