/*
 * Registers the HTTP server components with Castle Windsor. HttpServer and
 * WindsorControllerActivator receive this same container as an explicit dependency value, so the
 * dependency resolver and controller creation work against the container that holds these
 * registrations. CertificateInstaller and UnhandledExceptionLogger are registered under their
 * interfaces and are resolved like any other component.
 */
namespace HttpServer
{
    using System.Web.Http.Dispatcher;
    using System.Web.Http.ExceptionHandling;
    using Castle.MicroKernel.Registration;
    using Castle.MicroKernel.SubSystems.Configuration;
    using Castle.Windsor;
    using Certificates;
    using JobReceiver;

    /// <summary>
    /// Installer for http server.
    /// </summary>
    public class HttpServerInstaller : IWindsorInstaller
    {
        /// <summary>
        /// Installs components to container.
        /// </summary>
        /// <param name="container">Container to install components to.</param>
        /// <param name="store">Configuration store.</param>
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(Component.For<IHttpServer>().ImplementedBy<HttpServer>().DependsOn(Dependency.OnValue<IWindsorContainer>(container)));
            container.Register(Component.For<IHttpControllerActivator>().ImplementedBy<WindsorControllerActivator>().DependsOn(Dependency.OnValue<IWindsorContainer>(container)));
            container.Register(Component.For<ICertificateInstaller>().ImplementedBy<CertificateInstaller>());
            // Web API finds this logger through the dependency resolver's GetServices for
            // IExceptionLogger.
            container.Register(Component.For<IExceptionLogger>().ImplementedBy<UnhandledExceptionLogger>());
        }
    }
}
