// Stand-in for the editor's update server (release list, patch zips, news), which is not in the
// repo: it serves the files of a folder on this machine, laid out as the updater asks for them
// (releases/releasepaths.xml, releases/<version>/patch.zip, news/<platform>.json).
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace UpdateServer
{
    public static class Server
    {
        /// <summary>
        /// Serves the folder at the prefix (e.g. http://127.0.0.1:8087/); a missing file is a 404.
        /// </summary>
        public static HttpListener Start(string root, string prefix)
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
                    var file = Path.Combine(root, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
                    Console.WriteLine($"GET {context.Request.Url.AbsolutePath}: {(File.Exists(file) ? "sent" : "not found")}");
                    if (File.Exists(file))
                    {
                        var bytes = File.ReadAllBytes(file);
                        context.Response.ContentLength64 = bytes.Length;
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
            });
            return listener;
        }

        static void Main(string[] args)
        {
            var root = args.Length > 0 ? args[0] : ".";
            var prefix = args.Length > 1 ? args[1] : "http://127.0.0.1:8087/";
            Start(Path.GetFullPath(root), prefix);
            Console.WriteLine($"Update server stand-in serving {Path.GetFullPath(root)} at {prefix}; Enter stops it.");
            Console.ReadLine();
        }
    }
}
