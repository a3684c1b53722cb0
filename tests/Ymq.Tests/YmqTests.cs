/*
 * Exercises request and reply messaging between two Ymq instances over loopback TCP. xUnit builds
 * a fresh server and client pair in the constructor for each test and tears it down in Dispose.
 * Each test registers services on one side, connects the client, and checks the outcome of
 * requests or sends in either direction. Calls from server to client rely on the server's connect
 * callback, which signals a shared event.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Ymq.Tests
{
    public class YmqTests : IDisposable
    {
        readonly Ymq serverSide = new Ymq(new ConnectionSettings("server", "Server", null, TimeSpan.FromSeconds(5)));
        readonly Ymq clientSide = new Ymq(new ConnectionSettings("desk-user", "Client", null, TimeSpan.FromSeconds(5)));
        readonly IServer server;
        readonly IClient client;
        readonly ManualResetEventSlim clientConnected = new ManualResetEventSlim();

        public YmqTests()
        {
            // Port 0 makes the OS assign a free port; its number is read and the listener released
            // so the server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var address = serverSide.FormatServerAddress("127.0.0.1", port, Protocol.Tcp);
            // The connect callback sets clientConnected, which the server-to-client test waits on
            // before addressing the client.
            server = serverSide.CreateServer(address, id => clientConnected.Set(), id => { });
            Assert.True(server.Start());
            client = clientSide.CreateClient(address, null);
        }

        public void Dispose()
        {
            client.Disconnect();
            server.Stop();
        }

        [Fact]
        public async Task RequestGetsTheReplyOfTheRegisteredService()
        {
            serverSide.Services.Register<int, string>("Numbers.Describe", n => Task.FromResult($"number {n}"));
            Assert.True(await client.Connect());

            var request = await client.TryRequest<int, string>("Numbers.Describe", 42, TimeSpan.FromSeconds(5));

            Assert.Equal(RequestResult.Success, request.Result);
            Assert.Equal("number 42", request.Reply);
        }

        [Fact]
        public async Task RequestToAServiceNobodyRegisteredFails()
        {
            Assert.True(await client.Connect());
            // No service is registered under this name on the server, so the request is expected
            // to come back Failed before the 5 second timeout.
            var request = await client.TryRequest<int, string>("Nobody.Home", 1, TimeSpan.FromSeconds(5));
            Assert.Equal(RequestResult.Failed, request.Result);
        }

        [Fact]
        public async Task RequestWithoutReplyInTimeExpires()
        {
            // The 3000 ms delay far exceeds the 200 ms request timeout, so the reply arrives too
            // late and the result is TimeoutExpired.
            serverSide.Services.Register<int, int>("Slow.Service", async n => { await Task.Delay(3000); return n; });
            Assert.True(await client.Connect());
            var request = await client.TryRequest<int, int>("Slow.Service", 1, TimeSpan.FromMilliseconds(200));
            Assert.Equal(RequestResult.TimeoutExpired, request.Result);
        }

        [Fact]
        public async Task ServerCallsTheServicesAClientRegistered()
        {
            var shown = new TaskCompletionSource<string>();
            clientSide.Services.Register<string>("UiService.Show", text => shown.SetResult(text));
            clientSide.Services.Register<string, string>("UiService.Ask", question => question + "? yes");
            Assert.True(await client.Connect());
            Assert.True(clientConnected.Wait(5000));

            // The server addresses the client by the name "desk-user" given in the client side's
            // ConnectionSettings.
            Assert.True(await server.TrySend("desk-user", "UiService.Show", "hello"));
            var answer = await server.TryRequest<string, string>("desk-user", "UiService.Ask", "ready", TimeSpan.FromSeconds(5));

            Assert.Equal("hello", await shown.Task);
            Assert.Equal("ready? yes", answer.Reply);
            // No client connected under this name, so the send reports false.
            Assert.False(await server.TrySend("someone-else", "UiService.Show", "hello"));
        }
    }
}
