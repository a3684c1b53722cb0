// Stand-in for the Ymq message bus (not in the repo, not served): a server that knows its
// clients by the id each sends first, and can call the services they registered.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Ymq
{
    class Server : IServer
    {
        readonly IPEndPoint endPoint;
        readonly Services services;
        readonly Action<string> clientConnected;
        readonly Action<string> clientDisconnected;
        readonly ConcurrentDictionary<string, Connection> clients = new ConcurrentDictionary<string, Connection>();
        TcpListener listener;

        public Server(string address, Services services, Action<string> clientConnected, Action<string> clientDisconnected)
        {
            var uri = new Uri(address);
            endPoint = new IPEndPoint(IPAddress.Parse(uri.Host), uri.Port);
            this.services = services;
            this.clientConnected = clientConnected;
            this.clientDisconnected = clientDisconnected;
        }

        public bool Start()
        {
            try
            {
                listener = new TcpListener(endPoint);
                listener.Start();
            }
            catch (SocketException)
            {
                return false;
            }
            var accepting = listener;
            new Thread(() => Accept(accepting)) { IsBackground = true, Name = "Ymq server " + endPoint }.Start();
            return true;
        }

        void Accept(TcpListener accepting)
        {
            while (true)
            {
                TcpClient tcp;
                try
                {
                    tcp = accepting.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                Task.Run(() => Welcome(tcp));
            }
        }

        void Welcome(TcpClient tcp)
        {
            var connection = new Connection(tcp, services);
            try
            {
                connection.ReadHello();
            }
            catch (Exception)
            {
                tcp.Close();
                return;
            }
            connection.Closed = Closed;
            clients[connection.RemoteId] = connection;
            clientConnected?.Invoke(connection.RemoteId);
            connection.Start();
        }

        void Closed(Connection connection)
        {
            if (((ICollection<KeyValuePair<string, Connection>>)clients).Remove(new KeyValuePair<string, Connection>(connection.RemoteId, connection)))
                clientDisconnected?.Invoke(connection.RemoteId);
        }

        public void Stop()
        {
            listener?.Stop();
            listener = null;
            foreach (var connection in clients.Values)
                connection.Close();
        }

        public Task<bool> TrySend<TMessage>(string clientId, string service, TMessage data)
        {
            return Task.FromResult(clientId != null && clients.TryGetValue(clientId, out var connection)
                && connection.Send(service, services.Serializer.Serialize(data)));
        }

        public Task<Request<TReply>> TryRequest<TRequest, TReply>(string clientId, string service, TRequest data, TimeSpan timeout)
        {
            return clientId != null && clients.TryGetValue(clientId, out var connection)
                ? connection.Request<TReply>(service, services.Serializer.Serialize(data), timeout)
                : Task.FromResult(new Request<TReply>(RequestResult.CouldNotSend));
        }
    }
}
