// Stand-in for the product's licensing server (licence activation and validation), which is not
// in the repo and is not rebuilt: on this machine it answers every request with a refusal, so no
// licence is ever activated or confirmed through it.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace LicenceServer
{
    public static class Server
    {
        public const string Refusal = "fThis licence could not be confirmed.";

        /// <summary>
        /// Listens at the prefix (e.g. http://127.0.0.1:8088/) and refuses each request.
        /// </summary>
        public static HttpListener Start(string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    var form = new StreamReader(context.Request.InputStream).ReadToEnd();
                    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} {form}: refused");
                    var reply = Encoding.UTF8.GetBytes(Refusal);
                    context.Response.OutputStream.Write(reply, 0, reply.Length);
                    context.Response.Close();
                }
            });
            return listener;
        }

        static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8088/";
            Start(prefix);
            Console.WriteLine($"Licensing server stand-in at {prefix}; Enter stops it.");
            Console.ReadLine();
        }
    }
}
