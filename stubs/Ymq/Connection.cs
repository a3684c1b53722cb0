// Stand-in for the Ymq message bus (not in the repo, not served): one TCP connection carrying
// frames both ways. A frame is kind, request id, service name, result and body.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Ymq
{
    class Connection
    {
        const byte HelloFrame = 0, MessageFrame = 1, RequestFrame = 2, ReplyFrame = 3;

        readonly TcpClient tcp;
        readonly NetworkStream stream;
        readonly BinaryReader reader;
        readonly Services services;
        readonly object writeLock = new object();
        readonly ConcurrentDictionary<int, TaskCompletionSource<Tuple<RequestResult, byte[]>>> pending = new ConcurrentDictionary<int, TaskCompletionSource<Tuple<RequestResult, byte[]>>>();
        int lastRequestId;
        bool closed;

        public string RemoteId { get; private set; }
        public Action<Connection> Closed { get; set; }

        public Connection(TcpClient tcp, Services services)
        {
            this.tcp = tcp;
            this.services = services;
            stream = tcp.GetStream();
            reader = new BinaryReader(stream, Encoding.UTF8);
        }

        public void SendHello(string id) => Write(HelloFrame, 0, id, RequestResult.Success, null);

        public void ReadHello()
        {
            if (reader.ReadByte() != HelloFrame)
                throw new InvalidDataException("A connection must begin with its id.");
            reader.ReadInt32();
            RemoteId = reader.ReadString();
            reader.ReadByte();
            ReadBody();
        }

        public void Start() => new Thread(ReadLoop) { IsBackground = true, Name = "Ymq " + RemoteId }.Start();

        void ReadLoop()
        {
            try
            {
                while (true)
                {
                    var kind = reader.ReadByte();
                    var id = reader.ReadInt32();
                    var service = reader.ReadString();
                    var result = (RequestResult)reader.ReadByte();
                    var body = ReadBody();
                    if (kind == ReplyFrame && pending.TryRemove(id, out var waiting))
                        waiting.TrySetResult(Tuple.Create(result, body));
                    else if (kind == MessageFrame)
                        Task.Run(() => Dispatch(service, body));
                    else if (kind == RequestFrame)
                        Task.Run(async () =>
                        {
                            var reply = await Dispatch(service, body).ConfigureAwait(false);
                            TryWrite(ReplyFrame, id, "", reply.Item1, reply.Item2);
                        });
                }
            }
            catch (Exception)
            {
                Close();
            }
        }

        async Task<Tuple<RequestResult, byte[]>> Dispatch(string service, byte[] body)
        {
            var handler = services.Find(service);
            if (handler == null)
                return Tuple.Create(RequestResult.Failed, (byte[])null);
            try
            {
                return Tuple.Create(RequestResult.Success, await handler(body).ConfigureAwait(false));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Ymq service [{service}] failed: {e.Message}");
                return Tuple.Create(RequestResult.Failed, (byte[])null);
            }
        }

        public bool Send(string service, byte[] body) => TryWrite(MessageFrame, 0, service, RequestResult.Success, body);

        public async Task<Request<TReply>> Request<TReply>(string service, byte[] body, TimeSpan timeout)
        {
            var id = Interlocked.Increment(ref lastRequestId);
            var reply = new TaskCompletionSource<Tuple<RequestResult, byte[]>>(TaskCreationOptions.RunContinuationsAsynchronously);
            pending[id] = reply;
            if (!TryWrite(RequestFrame, id, service, RequestResult.Success, body))
            {
                pending.TryRemove(id, out _);
                return new Request<TReply>(RequestResult.CouldNotSend);
            }
            if (await Task.WhenAny(reply.Task, Task.Delay(timeout)).ConfigureAwait(false) != reply.Task)
            {
                pending.TryRemove(id, out _);
                return new Request<TReply>(RequestResult.TimeoutExpired);
            }
            return services.ToRequest<TReply>(reply.Task.Result.Item1, reply.Task.Result.Item2);
        }

        public void Close()
        {
            lock (writeLock)
            {
                if (closed)
                    return;
                closed = true;
            }
            tcp.Close();
            foreach (var waiting in pending.Values)
                waiting.TrySetResult(Tuple.Create(RequestResult.Failed, (byte[])null));
            Closed?.Invoke(this);
        }

        byte[] ReadBody()
        {
            var length = reader.ReadInt32();
            return length < 0 ? null : reader.ReadBytes(length);
        }

        bool TryWrite(byte kind, int id, string service, RequestResult result, byte[] body)
        {
            try
            {
                Write(kind, id, service, result, body);
                return true;
            }
            catch (Exception)
            {
                Close();
                return false;
            }
        }

        void Write(byte kind, int id, string service, RequestResult result, byte[] body)
        {
            var frame = new MemoryStream();
            using (var writer = new BinaryWriter(frame, Encoding.UTF8))
            {
                writer.Write(kind);
                writer.Write(id);
                writer.Write(service ?? "");
                writer.Write((byte)result);
                writer.Write(body?.Length ?? -1);
                if (body != null)
                    writer.Write(body);
            }
            lock (writeLock)
            {
                if (closed)
                    throw new IOException("The connection is closed.");
                var bytes = frame.ToArray();
                stream.Write(bytes, 0, bytes.Length);
            }
        }
    }
}
