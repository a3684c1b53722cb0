/*
 * Creates Web API controllers from Castle Windsor and returns them to the container when the
 * request ends. Create resolves the controller type, then registers a Release wrapper with the
 * request. Disposing the request then calls container.Release, which lets Windsor dispose the
 * controller and its dependencies according to their lifestyles.
 */
using System;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;
using Castle.Windsor;

namespace HttpServer
{
    /// <summary>
    /// Http controler activator for Castle framework
    /// </summary>
    public class WindsorControllerActivator : IHttpControllerActivator
    {
        private readonly IWindsorContainer container;

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="container">IoC container to resolve controller type against.</param>
        public WindsorControllerActivator(IWindsorContainer container)
        {
            this.container = container;
        }

        public IHttpController Create(HttpRequestMessage request, HttpControllerDescriptor controllerDescriptor, Type controllerType)
        {
            var controller =
                (IHttpController)this.container.Resolve(controllerType);

            request.RegisterForDispose(
                new Release(
                    () => this.container.Release(controller)));
            return controller;
        }

        /// <summary>
        /// Wraps a callback in an IDisposable, which is the type RegisterForDispose accepts.
        /// </summary>
        private class Release : IDisposable
        {
            private readonly Action release;

            public Release(Action release)
            {
                this.release = release;
            }

            public void Dispose()
            {
                this.release();
            }
        }
    }
}
