/*
 * Adapts a Castle Windsor container to Web API's dependency resolver contract. A type with no
 * registered component resolves to null, which lets Web API fall back to its built-in services,
 * while GetServices returns every registered implementation. BeginScope returns a
 * WindsorDependencyScope, which opens a Windsor scope on the same container and ends it on
 * Dispose, so components with a scoped lifestyle live for one Web API scope.
 */
namespace HttpServer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web.Http.Dependencies;
    using Castle.MicroKernel.Lifestyle;
    using Castle.Windsor;

    internal class CustomDependencyResolver : IDependencyResolver
    {
        private readonly IWindsorContainer container;

        public CustomDependencyResolver(IWindsorContainer container)
        {
            this.container = container;
        }

        public object GetService(Type t)
        {
            if (!container.Kernel.HasComponent(t))
            {
                return null;
            }
            return this.container.Resolve(t);
        }

        public IEnumerable<object> GetServices(Type t)
        {
            return container.ResolveAll(t).Cast<object>();
        }

        public IDependencyScope BeginScope()
        {
            return new WindsorDependencyScope(this.container);
        }

        /// <summary>
        /// The container passed in is not disposed here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    internal class WindsorDependencyScope : IDependencyScope
    {
        private readonly IWindsorContainer container;
        private readonly IDisposable scope;

        public WindsorDependencyScope(IWindsorContainer container)
        {
            this.container = container;
            // The scope is opened in the constructor, so resolutions made before Dispose share the
            // same scoped instances.
            this.scope = container.BeginScope();
        }

        public object GetService(Type t)
        {
            if (!container.Kernel.HasComponent(t))
            {
                return null;
            }
            return this.container.Resolve(t);
        }

        public IEnumerable<object> GetServices(Type t)
        {
            return container.ResolveAll(t).Cast<object>();
        }

        public void Dispose()
        {
            this.scope.Dispose();
        }
    }
}
