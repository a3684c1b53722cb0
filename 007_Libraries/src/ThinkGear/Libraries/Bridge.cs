using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO.Ports;
using NeuroSky.ThinkGear;
using ThinkGear.Formatters;

using Jayrock.Json.Conversion;

namespace ThinkGear.Libraries
{
    public class Bridge
    {
        public const string DEFAULT_HOST = "127.0.0.1";
        public const int DEFAULT_PORT = 13854;

        /* Keep these intervals close to multiples/factors of each other for
         * optimal behavior */
        private const int CLIENT_TRACK_INTERVAL = 250;   // in milliseconds
        /// <summary>
        /// The receive loop polls every 100 ms, keepalives go out every 500 ms, the headset loop
        /// runs every 399 ms, and a headset that yields only empty output for more than 10000 ms is
        /// disconnected.
        /// </summary>
        private const int CLIENT_RECEIVE_INTERVAL = 100; // in milliseconds
        private const int KEEPALIVE_INTERVAL = 500;      // in milliseconds
        private const int HEADSET_TRACK_INTERVAL = 399; // in milliseconds
        private const int HEADSET_TIMEOUT = 10000;       // in milliseconds
        private const int PORT_NUMBER_LIMIT = 100;

        /// <summary>
        /// Idle lets TrackHeadset start a scan; Scanning marks a ConnectScan in progress;
        /// NotScanning follows a connect, failed connect or disconnect and holds until every client
        /// has left.
        /// </summary>
        public enum ConnectorScanState { Idle, NotScanning, Scanning };
        private volatile ConnectorScanState scanState = ConnectorScanState.Idle;

        public struct TgcClient
        {
            public TcpClient client;
            public ClientConfiguration configuration;
        }

        /// <summary>
        /// One instance is shared by all clients; the defaults give binary packets without raw
        /// output, and ReceiveFromClients replaces it with a client's JSON.
        /// </summary>
        public class ClientConfiguration
        {
            public enum Format { Json, BinaryPacket }

            public bool enableRawOutput;
            public Format format;
            
            public ClientConfiguration()
            {
                enableRawOutput = false;
                format = ClientConfiguration.Format.BinaryPacket;
            }

            public override string ToString()
            {
                return "Format: " + format.ToString()
                     + "\nRawEnabled: " + enableRawOutput;
            }
        }

        /// <summary>
        /// Ends in a NUL character; it is encoded to UTF-8 in the constructor and sent whenever a
        /// client message contains a policy-file request.
        /// </summary>
        private string policyResponseString = "<?xml version=\"1.0\"?>\n"
            + "<!DOCTYPE cross-domain-policy SYSTEM \"http://www.macromedia.com/xml/dtds/cross-domain-policy.dtd\">\n"
            + "<cross-domain-policy>\n"
            + "<allow-access-from domain=\"*\" to-ports=\"*\" />\n"
            + "</cross-domain-policy>\0";

        /* Start/stop switches for transmit, track, receive, and headset threads */
        private volatile bool enableClientConnect = true;
        /// <summary>
        /// Volatile so each worker loop sees Stop's write on its next check; a loop ends only after
        /// its current sleep.
        /// </summary>
        private volatile bool enableClientTransmit = true;
        private volatile bool enableClientReceive = true;
        private volatile bool enableHeadsetConnect = true;

        /// <summary>
        /// Set by OnHeadsetConnectionError and cleared by ClearError or OnHeadsetDisconnected;
        /// while set, the Idle branch of TrackHeadset starts no scan.
        /// </summary>
        private volatile bool headsetError = false;
        /// <summary>
        /// Set just before the bridge disconnects a silent headset, so the disconnect handler
        /// reports a TimeoutError rather than another error.
        /// </summary>
        private volatile bool timeoutNotificationSent = false;

        private byte[] policyResponse;
        private IPAddress address;
        private TcpListener server;
        private List<TcpClient> clients;
        private IPacketGenerator outFormat;

        // Server state notification delegates
        private EventHandler serverStarted  = delegate { };
        private EventHandler serverStopped  = delegate { };
        private EventHandler headsetConnected = delegate { };
        private EventHandler headsetScanning = delegate { };
        private EventHandler headsetStatusNotification = delegate { };
        private EventHandler headsetDisconnected = delegate { };
        private EventHandler headsetConnectionError = delegate { };
        private EventHandler clientConnected = delegate { };
        private EventHandler clientDisconnected = delegate { };
        private EventHandler errorCleared = delegate { };

        private Thread clientConnect;
        private Thread clientTransmit;
        private Thread clientReceive;
        private Thread headsetConnect;

        private string[] portNames;

        /// <summary>
        /// Each event forwards to a private field that starts as an empty delegate, so it can be
        /// invoked without a null check even after every handler is removed.
        /// </summary>
        public event EventHandler ServerStarted { add { serverStarted += value; } remove { serverStarted -= value; } }
        public event EventHandler ServerStopped { add { serverStopped += value; } remove { serverStopped -= value; } }
        public event EventHandler HeadsetConnected { add { headsetConnected += value; } remove { headsetConnected -= value; } }
        public event EventHandler HeadsetScanning { add { headsetScanning += value; } remove { headsetScanning -= value; } }
        public event EventHandler HeadsetStatusNotification { add { headsetStatusNotification += value; } remove { headsetStatusNotification -= value; } }
        public event EventHandler HeadsetDisconnected { add { headsetDisconnected += value; } remove { headsetDisconnected -= value; } }
        public event EventHandler HeadsetConnectionError { add { headsetConnectionError += value; } remove { headsetConnectionError -= value; } }
        public event EventHandler ClientConnected { add { clientConnected += value; } remove { clientConnected -= value; } }
        public event EventHandler ClientDisconnected { add { clientDisconnected += value; } remove { clientDisconnected -= value; } }
        public event EventHandler ErrorCleared { add { errorCleared += value; } remove { errorCleared -= value; } }

        private NeuroSky.ThinkGear.Connector connector;
        /// <summary>
        /// Non-null only between the connector's connect and disconnect events; IsHeadsetConnected
        /// and the keepalive loop read it from other threads.
        /// </summary>
        private volatile NeuroSky.ThinkGear.Device device = null;
        private string headsetPortName;

        /// <summary>
        /// Holds one Read of up to 8192 bytes per client per pass of the receive loop.
        /// </summary>
        private byte[] receiveBuffer;
        private ClientConfiguration currentConfig;

        /// <summary>
        /// Reset on connect and on each non-empty formatted packet; the timeout measures from here.
        /// </summary>
        private DateTime packetLastReceived;

        private System.Text.RegularExpressions.Regex portRegex;
        /// <summary>
        /// portRegex must be set before RefreshPortNames runs, and outFormat must exist before its
        /// raw flag is set.
        /// </summary>
        public Bridge()
        {
            /* We need to filter out certain ports depending on the platform */
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Unix:
                case PlatformID.MacOSX:
                    // Keeps only names that start with "/dev/tty" and a dot followed by at least
                    // one more character.
                    portRegex = new System.Text.RegularExpressions.Regex(@"/dev/tty[.].+");
                    break;
                case PlatformID.Win32NT:
                case PlatformID.Win32S:
                case PlatformID.Win32Windows:
                case PlatformID.WinCE:
                default:
                    // Matches "COM" then a number without a leading zero, so "COM3" and "COM12"
                    // match but "COM0" does not.
                    portRegex = new System.Text.RegularExpressions.Regex(@"COM[1-9][0-9]*");
                    break;
            }

            currentConfig = new ClientConfiguration();
            clients = new List<TcpClient>();

            outFormat = new ConnectorBinaryPacketFormatter();

            policyResponse = new System.Text.UTF8Encoding().GetBytes(policyResponseString);

            RefreshPortNames();

            outFormat.EnableRawOutput = false;

            connector = new NeuroSky.ThinkGear.Connector();
            connector.DeviceConnected     += this.connector_DeviceConnected;
            connector.DeviceConnectFail   += this.connector_DeviceConnectFail;
            connector.DeviceDisconnected  += this.connector_DeviceDisconnected;
            connector.DeviceValidating    += this.connector_DeviceValidating;

            receiveBuffer = new byte[8192];
        }

        private void connector_DeviceValidating(object sender, EventArgs e)
        {
            NeuroSky.ThinkGear.Connector.ConnectionEventArgs args = (NeuroSky.ThinkGear.Connector.ConnectionEventArgs) e;
            // Raised once for each port the connector tries, carrying that serial port's name.
            headsetScanning(this, new HeadsetEventArgs(((SerialPort) args.Connection).PortName)); 
        }

        private void connector_DeviceDisconnected(object sender, EventArgs e)
        {
            NeuroSky.ThinkGear.Connector.DeviceEventArgs args = (NeuroSky.ThinkGear.Connector.DeviceEventArgs)e;
            System.Console.WriteLine("Device " + args.Device.PortName + " was disconnected.");

            // Events for any device other than the current one only log and set the state.
            if (args.Device.Equals(device))
            {
                device = null;

                // The timeout branch is taken only after Device_DataReceived disconnected a silent
                // headset itself.
                if (timeoutNotificationSent)
                {
                    /* a PoorSignal = 0 packet present before a disconnect indicates that the driver timed out,
                       not an invalid port number */
                    OnHeadsetConnectionError(ErrorEventArgs.ErrorType.TimeoutError);
                timeoutNotificationSent = false;
                }
                /* We were bumped or disconnected prematurely from the USB port. We should set to rescanning */
                else if (clients.Count > 0)
                {
                    // An unexpected loss while clients are still connected starts a new scan at
                    // once with a fresh port list, after raising AbruptDisconnectError.
                    OnHeadsetConnectionError(ErrorEventArgs.ErrorType.AbruptDisconnectError);
                    RefreshPortNames();
                    scanState = ConnectorScanState.Scanning;
                    connector.ConnectScan();
                }
                else
                {
                    // With no clients left, the loss is reported as a plain disconnect, which also
                    // clears headsetError.
                    OnHeadsetDisconnected(args.Device.PortName);
                }
            }

            System.Console.WriteLine("Device " + args.Device.PortName + " was disconnected.");

            // The state is NotScanning when this handler returns, whichever branch ran.
            scanState = ConnectorScanState.NotScanning;
        }

        private void connector_DeviceConnectFail(object sender, EventArgs e)
        {
            // retry scan here if clients still connected
            if(clients.Count > 0)
            {
                // Each failed scan while clients remain raises ScanError and scans again; without
                // clients the bridge waits in NotScanning.
                OnHeadsetConnectionError(ErrorEventArgs.ErrorType.ScanError);
                RefreshPortNames();
                scanState = ConnectorScanState.Scanning;
                connector.ConnectScan();
            }
            else
            {
                scanState = ConnectorScanState.NotScanning;
            }
        }

        private void connector_DeviceConnected(object sender, EventArgs e)
        {
            NeuroSky.ThinkGear.Connector.DeviceEventArgs args = (NeuroSky.ThinkGear.Connector.DeviceEventArgs)e;
            device = args.Device;
            // Every packet from this device now goes through Device_DataReceived.
            args.Device.DataReceived += this.Device_DataReceived;

            OnHeadsetConnected(device.PortName);
            scanState = ConnectorScanState.NotScanning;
            // Starts the timeout count at the connection, so a headset that never sends usable
            // data is dropped about 10 s later.
            packetLastReceived = DateTime.UtcNow;
        }

        private void Device_DataReceived(object sender, EventArgs e)
        {
            NeuroSky.ThinkGear.Device.DataEventArgs args = (NeuroSky.ThinkGear.Device.DataEventArgs)e;
            NeuroSky.ThinkGear.DataRow[] packet = args.DataRowArray;

            foreach(DataRow row in packet) {
                // One status event per packet at most: the loop stops at the first battery row
                // whose first data byte is below 128.
                if(row.Type == NeuroSky.ThinkGear.Code.BATTERY && row.Data[0] < 128) {
                    headsetStatusNotification(this, new StatusEventArgs(StatusEventArgs.StatusType.BatteryLow, 0));
                    break;
                }
            }

            // The formatter may return an empty array; an empty result counts as no data for the
            // timeout.
            byte[] conveyance = outFormat.Packetize(packet);

            if(conveyance.Length > 0)
            {
                packetLastReceived = DateTime.UtcNow;
            }
            // If we haven't received a valid time in ~10s, disconnect and rescan
            else
            {
                // Example: last non-empty packet at 0 s and only empty results since; the first
                // packet after 10 s sets the flag and disconnects, and the flag keeps later
                // packets from disconnecting again.
                if ((DateTime.UtcNow - packetLastReceived).TotalMilliseconds > HEADSET_TIMEOUT && !timeoutNotificationSent)
                {
                    timeoutNotificationSent = true;
                    connector.Disconnect(device);
                }
            }

            // A snapshot, so clients added or removed by other threads do not disturb the loop.
            TcpClient[] _clients = clients.ToArray();

            foreach (TcpClient client in _clients)
            {
                // A client whose Connected is false is skipped here and left for TrackClients to
                // remove.
                if (client == null || !client.Connected) { continue; }

                NetworkStream stream = client.GetStream();

                /* If there were incoming bytes on the stream, it indicates either the 
                 * client left or somehow the stream is in an unclean state. Thus, 
                 * we do a low-level check to see if it's telling us it has left, 
                 * which we will pick up when the tracking thread polls for connected clients */

                if (client.Client.Poll(0, System.Net.Sockets.SelectMode.SelectRead))
                {
                    try
                    {
                        // Client stream is closed, but TcpClient is not updating as such, so we
                        // drop a byte to indicate we are closed
                        if (client.Client.Receive(new byte[1], System.Net.Sockets.SocketFlags.Peek) == 0)
                        {
                            // A zero-byte peek means the peer closed its end; writing one byte
                            // makes later I/O fail so that Connected turns false and TrackClients
                            // drops the client.
                            stream.Write(new byte[] { 0x0d }, 0, 1);
                        }
                    }
                    catch (System.Net.Sockets.SocketException)
                    {
                        // A socket error on the probe skips this client for this packet only.
                        continue;
                    }
                }

                try
                {
                    // Write errors are logged and the remaining clients still receive the packet.
                    stream.Write(conveyance, 0, conveyance.Length);
                }
                catch (System.IO.IOException _e)
                {
                    Console.WriteLine("Non-fatal ioexception on stream write: " + _e);
                }
                catch(Exception ex)
                {
                    Console.WriteLine("EXCEPTION on TCP stream write: " + ex);
                }
            }
        }

        ~Bridge()
        {
            // Stops the listener, threads and headset if Start was called and Stop was not.
            if (IsStarted) { Stop(); }
        }

        public string[] PortNames
        {
            // Rescans the system ports on each read, so two reads can return different arrays.
            get { RefreshPortNames(); return portNames; }
        }
        
        public void Start(string address, int port)
        {
            // A Stop before switched the threads off.
            enableClientConnect = enableClientTransmit = enableClientReceive = enableHeadsetConnect = true;
            // IPAddress.Parse throws FormatException on bad text, before any listener or thread
            // exists.
            this.address = IPAddress.Parse(address);
            server = new TcpListener(this.address, port);
            server.Start();

            // A loop thread is created only if none is alive, so a loop still sleeping after a
            // Stop keeps running on the new flags instead of being duplicated.
            if (clientTransmit == null || !clientTransmit.IsAlive)
            {
                clientTransmit = new System.Threading.Thread(new System.Threading.ThreadStart(TransmitToClients));
                clientTransmit.Start();
            }

            if (clientReceive == null || !clientReceive.IsAlive)
            {
                clientReceive = new System.Threading.Thread(new System.Threading.ThreadStart(ReceiveFromClients));
                clientReceive.Start();
            }

            if (clientConnect == null || !clientConnect.IsAlive)
            {
                clientConnect = new System.Threading.Thread(new System.Threading.ThreadStart(TrackClients));
                clientConnect.Start();
            }

            if (headsetConnect == null || !headsetConnect.IsAlive)
            {
                headsetConnect = new System.Threading.Thread(new System.Threading.ThreadStart(TrackHeadset));
                headsetConnect.Start();
            }

            OnServerStarted();
        }

        /* Resets the Bridge's error state */
        public void ClearError()
        {
            // errorCleared fires only when an error was set, but the headset is cleaned up and the
            // state reset to Idle either way.
            if (headsetError) { errorCleared(this, System.EventArgs.Empty); headsetError = false; }
            CleanupHeadset();
        }

        public void Stop()
        {
            // All four loops are told to end first; each exits after finishing its current sleep.
            this.enableClientConnect = false;
            this.enableClientTransmit = false;
            this.enableClientReceive = false;
            this.enableHeadsetConnect = false;

            TcpClient[] _clients = clients.ToArray();
            foreach(TcpClient client in _clients)
            {
                // Each client is closed and reported here, but removal from the list is left to
                // TrackClients.
                client.Close();
                OnClientDisconnected(client);
            }

            server.Stop();
            // Disconnecting the headset goes through CleanupHeadset, which also resets the scan
            // state and timeout flag.
            if (device != null) { CleanupHeadset(); }
            // A null server makes IsStarted false, so the finalizer does not call Stop again.
            server = null;

            OnServerStopped();
            connector.Close();
        }

        public bool IsStarted
        {
            get { return (server != null); }
        }

        public bool IsHeadsetConnected
        {
            get { return (device != null); }
        }

        public int ConnectedClients
        {
            get { return clients.Count; }
        }

        public string HeadsetPortName
        {
            get { return headsetPortName; }
            set { headsetPortName = value; }
        }

        private void OnServerStarted()
        {
            serverStarted(this, System.EventArgs.Empty);
        }

        private void OnServerStopped()
        {
            serverStopped(this, System.EventArgs.Empty);
        }

        private void OnHeadsetConnected(string portName)
        {
            headsetConnected(this, new HeadsetEventArgs(portName));
        }

        private void OnHeadsetDisconnected(string portName)
        {
            headsetError = false;
            headsetDisconnected(this, new HeadsetEventArgs(portName));
        }

        private void OnHeadsetConnectionError(ErrorEventArgs.ErrorType e)
        {
            headsetError = true;
            headsetConnectionError(this, new ErrorEventArgs(e));
        }

        private void OnClientConnected(TcpClient c)
        {
            clientConnected(this, new ClientEventArgs(c));
        }

        private void OnClientDisconnected(TcpClient c)
        {
            clientDisconnected(this, new ClientEventArgs(c));
        }

        private void TrackClients()
        {
            while(enableClientConnect)
            {
                // Pending is checked first so AcceptTcpClient never blocks and the loop can still
                // see its stop flag.
                if(server.Pending())
                {
                    TcpClient client = server.AcceptTcpClient();
                    // Added under the list lock, which ReceiveFromClients and TransmitToClients
                    // also take to copy the list.
                    lock (clients) { clients.Add(client); }

                    OnClientConnected(client);
                    IPEndPoint endpoint = (IPEndPoint) client.Client.RemoteEndPoint;
                }

                // Cleanup
                clients.FindAll(c => !c.Connected).ForEach(c => { lock (clients) { clients.Remove(c); } c.Close(); OnClientDisconnected(c); });

                // Before this sleep, clients whose Connected is false were removed, closed and
                // reported; Connected turns false only after failed I/O, hence the probe write in
                // Device_DataReceived.
                Thread.Sleep(CLIENT_TRACK_INTERVAL);
            }
            Console.WriteLine("TrackClients() ended");
        }

        private void ReceiveFromClients()
        {
            while(enableClientReceive)
            {
                TcpClient[] _clients;
                lock(clients) { _clients = clients.ToArray(); }

                foreach(TcpClient client in _clients)
                {
                    if (client == null || !client.Connected) { continue; }

                    NetworkStream stream = client.GetStream();

                    // Reading only when data is waiting keeps Read from blocking the loop that
                    // serves all clients.
                    if (stream.DataAvailable)
                    {
                        int bytesRead = 0;
                        try { bytesRead = stream.Read(receiveBuffer, 0, receiveBuffer.Length); }
                        catch (Exception) { continue; }
                        // Trimmed, so whitespace or line endings around a JSON configuration do
                        // not reach the parser.
                        string message = System.Text.Encoding.UTF8.GetString(receiveBuffer, 0, bytesRead).Trim();

                        // Is a very simple attempt to match the required formatting for a security handshake
                        if (message.Contains("<policy-file-request/>"))
                        {
                            // The policy reply goes only to the client that asked; a write error
                            // skips to the next client.
                            try { stream.Write(policyResponse, 0, policyResponse.Length); }
                            catch (Exception) { continue; }
                        }
                        else
                        {
                            try
                            {
                                // The configuration is applied to the shared output, changing the
                                // format for every client; text that is not a configuration is
                                // logged and ignored.
                                ClientConfiguration config = (ClientConfiguration) JsonConvert.Import(typeof(ClientConfiguration), message);
                                ReconfigureOutput(config);
                            }
                            catch (Jayrock.Json.JsonException e)
                            {
                                Console.WriteLine("Ignoring a client message that is not a configuration: " + e.Message);
                            }
                        }
                    }
                }

                Thread.Sleep(CLIENT_RECEIVE_INTERVAL);
            }
        }
        
        private void TransmitToClients()
        {
            /* This function is needed to keep alive the connection. If there is no headset
             * or the conveyance (1Hz) frequency is too low, no message may be passed to the clients
             * who will close their socket on cue. Thus, we pass a dummy when the negotiated client
             * configuration supports it */

            while(enableClientTransmit)
            {
                TcpClient[] _clients;
                lock(clients) { _clients = clients.ToArray(); }

                // Dummies go out only while no headset is attached; with a headset, real packets
                // keep clients fed.
                if (device == null)
                {
                    foreach (TcpClient client in _clients)
                    {
                        if (client == null || !client.Connected) { continue; }

                        NetworkStream _stream = client.GetStream();

                        // If communication between server and client is defunct, it is handled in the
                        // ReceiveFromClients() thread, otherwise the client should have no problem reading
                        // the following (if a binary format)
                        byte[] conveyance = new byte[0];

                        // The dummy follows the shared configuration: a fixed four-byte packet for
                        // binary output, or a JSON line with poorSignalLevel 200 for JSON output.
                        switch (currentConfig.format)
                        {
                            case ClientConfiguration.Format.BinaryPacket:
                                conveyance = new byte[] { 0xaa, 0xaa, 0x02, 200 }; break;
                            case ClientConfiguration.Format.Json:
                                conveyance = Encoding.UTF8.GetBytes("{\"poorSignalLevel\":200}\r"); break;
                            default:
                                break;
                        }

                        try
                        {
                            _stream.Write(conveyance, 0, conveyance.Length);
                        }
                        catch (System.IO.IOException _e)
                        {
                            Console.WriteLine("Non-fatal ioexception on dummy stream write: " + _e);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("EXCEPTION on dummy stream write: " + e);
                        }
                    }
                }

                Thread.Sleep(KEEPALIVE_INTERVAL);
            }
        }

        private void TrackHeadset()
        {
            while(enableHeadsetConnect)
            {
                switch (scanState)
                {
                    // Starts a scan only when a client is waiting, no headset is attached, the
                    // connector is not already scanning and no error awaits ClearError.
                    case ConnectorScanState.Idle:
                        //Bridge is idle, start scanning, no need to back this with a Thread.Sleep(), though
                        if (clients.Count > 0 && device == null && !connector.IsScanning && !headsetError)
                        {
                            scanState = ConnectorScanState.Scanning;
                            connector.ConnectScan();
                        }
                        break;
                    case ConnectorScanState.NotScanning:
                        /* If we were instructed to stop after a connection/disconnection,
                         * set to the next idle state, grab a connector.IsScanning update in next loop */
                        if (clients.Count == 0)
                        {
                            ReconfigureOutput(new ClientConfiguration());
                            ClearError();
                        }
                        break;
                    // While a scan runs, the connector's connect, fail or disconnect events move
                    // the state on.
                    case ConnectorScanState.Scanning:
                        break;
                }

                Thread.Sleep(HEADSET_TRACK_INTERVAL);
            }
        }

        private void CleanupHeadset()
        {
            // device itself is set to null only in connector_DeviceDisconnected, not here.
            if (device != null)
            {
                connector.Disconnect(device);
            }

            // Idle lets TrackHeadset scan again on its next pass, subject to its own conditions.
            scanState = ConnectorScanState.Idle;
            timeoutNotificationSent = false;
        }

        private void RefreshPortNames()
        {
            string[] ports = System.IO.Ports.SerialPort.GetPortNames();

            List<string> matchedPorts = new List<string>();

            for (int i = 0; i < ports.Length; ++i)
            {
                // Match yields the matched text, or an empty string when there is none, so only
                // names matching the platform pattern are kept.
                string match = portRegex.Match(ports[i]).ToString();
                if (match.Length > 0) { matchedPorts.Add(match); }
            }

            // On Windows, names are sorted by the number after "COM": COM2 comes before COM10,
            // where plain string order would reverse them; the regex guarantees a "COM" prefix and
            // a number to parse.
            if(Environment.OSVersion.Platform != PlatformID.MacOSX && Environment.OSVersion.Platform != PlatformID.Unix)
                matchedPorts.Sort((x, y) => int.Parse(x.Substring(3)).CompareTo(int.Parse(y.Substring(3))));

            portNames = matchedPorts.ToArray();
        }

        private void ReconfigureOutput(ClientConfiguration c)
        {
            // The formatter is replaced only when the format changes; an unchanged format keeps
            // the current formatter and only its raw flag is updated.
            if (c.format != currentConfig.format)
            {
                switch (c.format)
                {
                    case ClientConfiguration.Format.BinaryPacket:
                        outFormat = new ConnectorBinaryPacketFormatter();
                        break;
                    case ClientConfiguration.Format.Json:
                        outFormat = new ThinkGear.Formatters.JsonPacketFormatter();
                        break;
                    default:
                        break;
                }
            }

            // Also after a format change, whose new formatter starts with raw output off.
            outFormat.EnableRawOutput = c.enableRawOutput;

            // The keepalive loop reads the format from this field, so its dummies switch with the
            // new configuration.
            currentConfig = c;
        }
    }

    /// <summary>
    /// Carries the TcpClient that connected or disconnected.
    /// </summary>
    public class ClientEventArgs : EventArgs
    {
        public TcpClient client;
        public ClientEventArgs(TcpClient client) { this.client = client; }
    }

    /// <summary>
    /// Tells which kind of headset failure was raised: failed scan, unexpected loss or timeout.
    /// </summary>
    public class ErrorEventArgs : EventArgs
    {
        public ErrorType type;
        public enum ErrorType { ScanError, AbruptDisconnectError, TimeoutError };

        public ErrorEventArgs(ErrorType e)
        {
            type = e;
        }
    }

    public class StatusEventArgs : EventArgs
    {
        public StatusType type;
        public enum StatusType { BatteryLow };
        private int _value;

        /// <summary>
        /// The only raise in this code passes BatteryLow with a value of 0.
        /// </summary>
        public StatusEventArgs(StatusType s, int value)
        {
            type = s;
            _value = value;
        }

        public int value { get { return _value; } }
    }

    /// <summary>
    /// Carries the serial port name of the headset being scanned, connected or disconnected.
    /// </summary>
    public class HeadsetEventArgs : EventArgs
    {
        public string portName;

        public HeadsetEventArgs(string portName) { this.portName = portName; }
    }
}
