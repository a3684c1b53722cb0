// Stand-in for the Ymq message bus (not in the repo, not served): a client of the first server
// in its list that answers; it reconnects when the connection is lost.
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Ymq
{
    class Client : IClientCluster
    {
        readonly ConnectionSettings settings;
        readonly Services services;
        readonly Action<string> addressChanged;
        readonly Action<Task<bool>> connectionLost;
        readonly object sync = new object();
        string[] addresses;
        Connection connection;
        bool stopped;

        public string ServerAddress { get; private set; }
        public Task<bool> Connecting { get; private set; }

        public Client(string[] addresses, ConnectionSettings settings, Services services, Action<string> addressChanged, Action<Task<bool>> connectionLost)
        {
            this.addresses = addresses;
            this.settings = settings;
            this.services = services;
            this.addressChanged = addressChanged;
            this.connectionLost = connectionLost;
        }

        public Task<bool> Connect()
        {
            lock (sync)
            {
                stopped = false;
                if (Connecting == null || (Connecting.IsCompleted && connection == null))
                    Connecting = ConnectToFirstServer();
                return Connecting;
            }
        }

        async Task<bool> ConnectToFirstServer()
        {
            while (true)
            {
                foreach (var address in addresses.ToArray())
                {
                    if (stopped)
                        return false;
                    var uri = new Uri(address);
                    var tcp = new TcpClient();
                    Connection candidate;
                    try
                    {
                        var connecting = tcp.ConnectAsync(uri.Host, uri.Port);
                        if (await Task.WhenAny(connecting, Task.Delay(settings.Timeout)).ConfigureAwait(false) != connecting)
                            throw new TimeoutException();
                        await connecting.ConfigureAwait(false);
                        candidate = new Connection(tcp, services) { Closed = Lost };
                        candidate.SendHello(settings.Id);
                    }
                    catch (Exception)
                    {
                        tcp.Close();
                        continue;
                    }
                    lock (sync)
                    {
                        if (stopped)
                        {
                            candidate.Close();
                            return false;
                        }
                        connection = candidate;
                        ServerAddress = address;
                    }
                    candidate.Start();
                    addressChanged?.Invoke(address);
                    return true;
                }
                await Task.Delay(500).ConfigureAwait(false);
            }
        }

        void Lost(Connection lost)
        {
            Task<bool> reconnecting;
            lock (sync)
            {
                if (connection != lost || stopped)
                    return;
                connection = null;
                reconnecting = Connecting = ConnectToFirstServer();
            }
            connectionLost?.Invoke(reconnecting);
        }

        public void Disconnect()
        {
            Connection current;
            lock (sync)
            {
                stopped = true;
                current = connection;
                connection = null;
            }
            current?.Close();
        }

        public void UpdateServerAddresses(string[] addresses)
        {
            this.addresses = addresses;
        }

        public Task<bool> TrySend<TMessage>(string service, TMessage data)
        {
            var current = connection;
            return Task.FromResult(current != null && current.Send(service, services.Serializer.Serialize(data)));
        }

        public Task<Request<TReply>> TryRequest<TRequest, TReply>(string service, TRequest data, TimeSpan timeout)
        {
            var current = connection;
            return current != null
                ? current.Request<TReply>(service, services.Serializer.Serialize(data), timeout)
                : Task.FromResult(new Request<TReply>(RequestResult.CouldNotSend));
        }
    }
}
