// Stand-in for the spooler controller (a print-management server that commands spoolers; not in
// the repo). It answers what spoolers ask over Ymq from its settings file, records and prints what
// they report, and sends them SpoolerService commands when told to. It decides nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Ymq;

namespace Controller
{
    public class Controller
    {
        readonly JObject settings;
        readonly TextWriter output;
        readonly global::Ymq.Ymq ymq;
        readonly List<string> spoolers = new List<string>();
        readonly List<string> jobs = new List<string>();
        IServer server;

        /// <summary>What spoolers sent, as (service, body), in order.</summary>
        public List<KeyValuePair<string, JToken>> Recorded { get; } = new List<KeyValuePair<string, JToken>>();

        public string Id => (string)settings["spocGuid"];

        public Controller(JObject settings, TextWriter output)
        {
            this.settings = settings;
            this.output = output;
            ymq = new global::Ymq.Ymq(new ConnectionSettings(Id, "Controller", null, TimeSpan.FromSeconds(10)), new RemoteProxies.JsonSerializer());
            var services = ymq.Services;
            services.Register<JToken, JToken>("ConfigurationService.getConfigurationAsMap", _ => settings["configuration"]);
            services.Register<JToken, string>("ConfigurationService.getSpocGuid", _ => Id);
            services.Register<JToken, JToken>("ConfigurationService.getNearRoamingControllerIPs", _ => new JArray("127.0.0.1"));
            services.Register<JToken, JToken>("DeviceService.loadAllDevicesWithDirectQueues", _ => settings["devices"] ?? new JArray());
            services.Register<JToken, JToken>("DiscoveryService.getDiscoveredNetworkEntries", _ => settings["networkEntries"] ?? new JArray());
            services.Register<JToken, bool>("IMSService.authorizeFsp", spooler => { Record("IMSService.authorizeFsp", spooler); return true; });
            services.Register<JToken, JToken>("JobsService.ReceiveJob", ticket => AcceptTicket("JobsService.ReceiveJob", ticket));
            services.Register<JToken, JToken>("JobsService.Receive3DJob", ticket => AcceptTicket("JobsService.Receive3DJob", ticket));
            services.Register<JToken>("JobsService.JobIsPrinting", progress => Record("JobsService.JobIsPrinting", progress));
            services.Register<JToken>("JobsService.JobWasPrinted", result => Record("JobsService.JobWasPrinted", result));
            services.Register<JToken, JToken>("JobsService.GetJobList", _ => { lock (jobs) return new JArray(jobs); });
            foreach (var service in new[] { "AuthenticateUserByUsernameAndPassword", "AuthenticateByCardNumber", "AuthenticateByUserPin" })
                services.Register<JToken, JToken>("AuthenticationService." + service, credentials =>
                    new JObject { ["status"] = "InvalidCredentials", ["userId"] = 0, ["userName"] = credentials?["userName"] });
            services.Register<string, bool>("UserService.checkUserExists", user => (settings["users"] ?? new JArray()).Any(u => (string)u == user));
            services.Register<JToken, JToken>("BillingCodeService.loadRootBillingCodes", _ => BillingCodes());
            services.Register<JToken, JToken>("BillingCodeService.loadRecentlyUsedBillingCodes", _ => new JArray());
            services.Register<JToken, JToken>("BillingCodeService.searchBillingCodes", _ => BillingCodes());
            services.Register<JToken, JToken>("BillingCodeService.loadBillingCodeById", request => BillingCodes().FirstOrDefault(c => (long?)c["id"] == (long?)request?["billingCodeId"]));
            services.Register<JToken, bool>("BillingCodeService.selectBillingCode", request => { Record("BillingCodeService.selectBillingCode", request); return true; });
        }

        JToken BillingCodes() => settings["billingCodes"] ?? new JArray();

        void Record(string service, JToken body)
        {
            lock (Recorded)
                Recorded.Add(new KeyValuePair<string, JToken>(service, body));
            output.WriteLine($"{service} {body?.ToString(Newtonsoft.Json.Formatting.None)}");
        }

        JToken AcceptTicket(string service, JToken ticket)
        {
            Record(service, ticket);
            lock (jobs)
                jobs.Add((string)ticket["jobGuid"]);
            return new JObject { ["jobAccepted"] = true, ["messageToDisplay"] = "" };
        }

        public bool Start(string ip, int port)
        {
            server = ymq.CreateServer(ymq.FormatServerAddress(ip, port, Protocol.Tcp),
                spooler => { lock (spoolers) spoolers.Add(spooler); output.WriteLine($"Connected {spooler}"); },
                spooler => { lock (spoolers) spoolers.Remove(spooler); output.WriteLine($"Disconnected {spooler}"); });
            return server.Start();
        }

        public void Stop() => server.Stop();

        /// <summary>
        /// "send|request &lt;service&gt; &lt;spooler id or *&gt; &lt;json&gt;": sends a message, or a request whose
        /// reply is printed; * is the spooler that connected last.
        /// </summary>
        public async Task<string> Command(string line)
        {
            var parts = line.Split(new[] { ' ' }, 4);
            if (parts.Length < 4 || (parts[0] != "send" && parts[0] != "request"))
                return Print("Usage: send|request <service> <spooler id or *> <json>");
            string spooler;
            lock (spoolers)
                spooler = parts[2] == "*" ? spoolers.LastOrDefault() : parts[2];
            var body = JToken.Parse(parts[3]);
            if (parts[0] == "send")
                return Print($"Sent {parts[1]}: {await server.TrySend(spooler, parts[1], body).ConfigureAwait(false)}");
            var reply = await server.TryRequest<JToken, JToken>(spooler, parts[1], body, TimeSpan.FromMinutes(1)).ConfigureAwait(false);
            return Print($"Reply {parts[1]}: {reply.Result} {reply.Reply?.ToString(Newtonsoft.Json.Formatting.None)}");
        }

        string Print(string text)
        {
            output.WriteLine(text);
            return text;
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            var file = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "controller.config");
            var settings = JObject.Parse(File.ReadAllText(file));
            var port = (int?)settings["port"] ?? 5555;
            var controller = new Controller(settings, Console.Out);
            if (!controller.Start("127.0.0.1", port))
            {
                Console.Error.WriteLine($"Cannot listen on 127.0.0.1:{port}.");
                return 1;
            }
            Console.WriteLine($"Controller [{controller.Id}] listening on 127.0.0.1:{port}; type send|request <service> <spooler id or *> <json>, or stop.");
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "stop")
                if (line.Trim().Length > 0)
                    controller.Command(line.Trim()).Wait();
            controller.Stop();
            return 0;
        }
    }
}
