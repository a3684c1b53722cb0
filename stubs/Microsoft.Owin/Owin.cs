// Stand-in for the OWIN self-host (Owin, Microsoft.Owin, Microsoft.Owin.Hosting and Web API's OWIN
// adapter; not served): an HttpListener on the start URLs runs each request through the
// middleware added with Use, then through Web API's HttpServer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.Owin;
using Microsoft.Owin.Security.ActiveDirectory;

namespace Owin
{
    public interface IAppBuilder
    {
        IAppBuilder Use(Func<IOwinContext, Func<Task>, Task> handler);
    }

    public static class AppBuilderExtensions
    {
        /// <summary>
        /// Web API always runs here after every middleware added with Use, whatever the order of
        /// the calls, and a second call replaces the first. Katana runs the pipeline in the order
        /// it was registered.
        /// </summary>
        public static IAppBuilder UseWebApi(this IAppBuilder builder, HttpConfiguration configuration)
        {
            ((Microsoft.Owin.Hosting.AppBuilder)builder).WebApi = new HttpMessageInvoker(new System.Web.Http.HttpServer(configuration));
            return builder;
        }

        /// <summary>
        /// Azure AD is out of reach here, so no bearer token is ever validated: every request stays
        /// anonymous and only actions open to anonymous callers answer.
        /// </summary>
        public static IAppBuilder UseWindowsAzureActiveDirectoryBearerAuthentication(this IAppBuilder builder, WindowsAzureActiveDirectoryBearerAuthenticationOptions options)
        {
            return builder;
        }
    }
}

namespace Microsoft.Owin
{
    public interface IOwinContext
    {
        IOwinRequest Request { get; }
        IOwinResponse Response { get; }
        IDictionary<string, object> Environment { get; }
    }

    public interface IOwinRequest
    {
        /// <summary>
        /// Path here is the URL's whole absolute path as a plain string. Katana gives a PathString
        /// relative to the application's PathBase.
        /// </summary>
        string Path { get; }
    }

    public interface IOwinResponse
    {
        int StatusCode { get; set; }
    }

    class OwinContext : IOwinContext, IOwinRequest, IOwinResponse
    {
        public OwinContext(HttpListenerContext context)
        {
            Listener = context;
            Path = context.Request.Url.AbsolutePath;
        }

        public HttpListenerContext Listener { get; }
        public IOwinRequest Request => this;
        public IOwinResponse Response => this;
        /// <summary>
        /// The environment starts empty in this stub and only carries what middleware puts there.
        /// In Katana it is the OWIN environment itself, holding keys such as owin.RequestPath and
        /// owin.RequestMethod.
        /// </summary>
        public IDictionary<string, object> Environment { get; } = new Dictionary<string, object>();
        public string Path { get; }
        public int StatusCode { get; set; } = 200;
        /// <summary>True once Web API's response has been written.</summary>
        public bool Answered { get; set; }
    }
}

namespace Microsoft.Owin.Hosting
{
    public class StartOptions
    {
        public List<string> Urls { get; } = new List<string>();
    }

    public static class WebApp
    {
        public static IDisposable Start(StartOptions options, Action<global::Owin.IAppBuilder> startup)
        {
            var builder = new AppBuilder();
            startup(builder);
            return new Host(options.Urls, builder);
        }
    }

    class AppBuilder : global::Owin.IAppBuilder
    {
        public List<Func<IOwinContext, Func<Task>, Task>> Middleware { get; } = new List<Func<IOwinContext, Func<Task>, Task>>();
        public HttpMessageInvoker WebApi { get; set; }

        public global::Owin.IAppBuilder Use(Func<IOwinContext, Func<Task>, Task> handler)
        {
            Middleware.Add(handler);
            return this;
        }
    }

    class Host : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly AppBuilder builder;

        public Host(IEnumerable<string> urls, AppBuilder builder)
        {
            this.builder = builder;
            foreach (var url in urls)
                listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            listener.Start();
            Task.Run(Listen);
        }

        async Task Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return;
                }
                var handling = Task.Run(() => Handle(new OwinContext(context)));
            }
        }

        async Task Handle(OwinContext context)
        {
            try
            {
                await Run(0, context).ConfigureAwait(false);
            }
            catch (Exception)
            {
                context.StatusCode = 500;
            }
            try
            {
                if (!context.Answered)
                    context.Listener.Response.StatusCode = context.StatusCode;
                context.Listener.Response.Close();
            }
            catch (Exception)
            {
                // The client has gone.
            }
        }

        Task Run(int index, OwinContext context)
        {
            return index < builder.Middleware.Count
                ? builder.Middleware[index](context, () => Run(index + 1, context))
                : Invoke(context);
        }

        async Task Invoke(OwinContext context)
        {
            var incoming = context.Listener.Request;
            var request = new HttpRequestMessage(new HttpMethod(incoming.HttpMethod), incoming.Url)
            {
                Content = new StreamContent(incoming.InputStream)
            };
            foreach (var name in incoming.Headers.AllKeys)
            {
                var values = incoming.Headers.GetValues(name);
                if (!request.Headers.TryAddWithoutValidation(name, values))
                    request.Content.Headers.TryAddWithoutValidation(name, values);
            }
            request.Properties[OwinHttpRequestMessageExtensions.EnvironmentKey] = context.Environment;

            using (var response = await builder.WebApi.SendAsync(request, CancellationToken.None).ConfigureAwait(false))
            {
                var outgoing = context.Listener.Response;
                context.StatusCode = (int)response.StatusCode;
                outgoing.StatusCode = context.StatusCode;
                foreach (var header in response.Headers.Concat(response.Content?.Headers ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>()))
                    if (header.Key != "Content-Length" && header.Key != "Transfer-Encoding")
                        outgoing.Headers[header.Key] = string.Join(",", header.Value);
                if (response.Content?.Headers.ContentLength != null)
                    outgoing.ContentLength64 = response.Content.Headers.ContentLength.Value;
                context.Answered = true;
                if (response.Content != null)
                    await response.Content.CopyToAsync(outgoing.OutputStream).ConfigureAwait(false);
            }
            request.Dispose();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}

namespace Microsoft.Owin.Security.ActiveDirectory
{
    public class WindowsAzureActiveDirectoryBearerAuthenticationOptions
    {
        public System.IdentityModel.Tokens.TokenValidationParameters TokenValidationParameters { get; set; }
        public string Tenant { get; set; }
    }
}

namespace System.IdentityModel.Tokens
{
    public class TokenValidationParameters
    {
        public string ValidAudience { get; set; }
    }
}

namespace System.Net.Http
{
    public static class OwinHttpRequestMessageExtensions
    {
        internal const string EnvironmentKey = "MS_OwinEnvironment";

        public static IDictionary<string, object> GetOwinEnvironment(this HttpRequestMessage request)
        {
            return request.Properties.TryGetValue(EnvironmentKey, out var environment) ? (IDictionary<string, object>)environment : null;
        }
    }
}
