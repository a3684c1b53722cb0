// Stand-in for the Ymq message bus (not in the repo, not served): named requests and messages with
// JSON bodies between a TCP server and its clients, in both directions.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Ymq
{
    public interface IDataSerializer
    {
        byte[] Serialize(object data);
        T Deserialize<T>(byte[] data);
        object Deserialize(byte[] data, Type type);
    }

    public enum RequestResult
    {
        Success,
        Failed,
        TimeoutExpired,
        CouldNotSend
    }

    public class Request<TReply>
    {
        public RequestResult Result { get; }
        public TReply Reply { get; }

        public Request(RequestResult result, TReply reply = default(TReply))
        {
            Result = result;
            Reply = reply;
        }
    }

    /// <summary>
    /// The services this process offers to the other side of any of its connections.
    /// </summary>
    public interface IServices
    {
        void Register<TMessage>(string service, Action<TMessage> handleMessage);
        void Register<TRequest, TReply>(string service, Func<TRequest, Task<TReply>> handleRequest);
        void Register<TRequest, TReply>(string service, Func<TRequest, TReply> handleRequest);
    }

    public interface IClient
    {
        string ServerAddress { get; }
        Task<bool> Connect();
        void Disconnect();
        Task<bool> TrySend<TMessage>(string service, TMessage data);
        Task<Request<TReply>> TryRequest<TRequest, TReply>(string service, TRequest data, TimeSpan timeout);
    }

    /// <summary>
    /// A client that connects to the first server of its list that answers.
    /// </summary>
    public interface IClientCluster : IClient
    {
        Task<bool> Connecting { get; }
        void UpdateServerAddresses(string[] addresses);
    }

    public interface IServer
    {
        bool Start();
        void Stop();
        Task<bool> TrySend<TMessage>(string clientId, string service, TMessage data);
        Task<Request<TReply>> TryRequest<TRequest, TReply>(string clientId, string service, TRequest data, TimeSpan timeout);
    }

    public interface IYmq
    {
        IServices Services { get; }
        string FormatServerAddress(string ip, int port, Protocol protocol = Protocol.Tcp);
        IServer CreateServer(string address, Action<string> clientConnected, Action<string> clientDisconnected);
        IClient CreateClient(string address, Action<Task<bool>> connectionLost);
        IClientCluster CreateClientCluster(string[] addresses, Action<string> addressChanged = null, bool notifyAsClient = false, Action<Task<bool>> connectionLost = null);
    }

    public class Ymq : IYmq
    {
        readonly ConnectionSettings settings;
        readonly Services services;

        public IServices Services => services;

        public Ymq(ConnectionSettings settings, IDataSerializer serializer = null)
        {
            this.settings = settings;
            services = new Services(serializer ?? new JsonDataSerializer());
        }

        public string FormatServerAddress(string ip, int port, Protocol protocol = Protocol.Tcp)
        {
            return $"{protocol.ToString().ToLowerInvariant()}://{ip}:{port}";
        }

        public IServer CreateServer(string address, Action<string> clientConnected, Action<string> clientDisconnected)
        {
            return new Server(address, services, clientConnected, clientDisconnected);
        }

        public IClient CreateClient(string address, Action<Task<bool>> connectionLost)
        {
            return new Client(new[] { address }, settings, services, null, connectionLost);
        }

        public IClientCluster CreateClientCluster(string[] addresses, Action<string> addressChanged = null, bool notifyAsClient = false, Action<Task<bool>> connectionLost = null)
        {
            return new Client(addresses, settings, services, addressChanged, connectionLost);
        }
    }

    class Services : IServices
    {
        readonly ConcurrentDictionary<string, Func<byte[], Task<byte[]>>> handlers = new ConcurrentDictionary<string, Func<byte[], Task<byte[]>>>();

        public IDataSerializer Serializer { get; }

        public Services(IDataSerializer serializer)
        {
            Serializer = serializer;
        }

        public void Register<TMessage>(string service, Action<TMessage> handleMessage)
        {
            handlers[service] = body => { handleMessage(Serializer.Deserialize<TMessage>(body)); return Task.FromResult<byte[]>(null); };
        }

        public void Register<TRequest, TReply>(string service, Func<TRequest, Task<TReply>> handleRequest)
        {
            handlers[service] = async body => Serializer.Serialize(await handleRequest(Serializer.Deserialize<TRequest>(body)).ConfigureAwait(false));
        }

        public void Register<TRequest, TReply>(string service, Func<TRequest, TReply> handleRequest)
        {
            handlers[service] = body => Task.FromResult(Serializer.Serialize(handleRequest(Serializer.Deserialize<TRequest>(body))));
        }

        public Func<byte[], Task<byte[]>> Find(string service)
        {
            return handlers.TryGetValue(service, out var handler) ? handler : null;
        }

        public Request<TReply> ToRequest<TReply>(RequestResult result, byte[] body)
        {
            return result == RequestResult.Success && body != null && body.Length > 0
                ? new Request<TReply>(result, Serializer.Deserialize<TReply>(body))
                : new Request<TReply>(result);
        }
    }

    class JsonDataSerializer : IDataSerializer
    {
        public byte[] Serialize(object data) => data as byte[] ?? Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data));
        public T Deserialize<T>(byte[] data) => (T)Deserialize(data, typeof(T));
        public object Deserialize(byte[] data, Type type) => type == typeof(byte[]) ? data : JsonConvert.DeserializeObject(Encoding.UTF8.GetString(data), type);
    }
}
