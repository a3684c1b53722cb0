/*
 * Tests ThinkGear parts that share one set of headset rows: two formatters that turn rows into
 * JSON records and into binary frames, a session store driven by JSON command strings, and a TCP
 * bridge that streams a device's rows to a client in whatever format the client asks for. Rows,
 * JsonRecords and BinaryFrames are shared expectations. The formatter fact compares output
 * directly, while the bridge fact searches socket traffic for the same bytes as Rows are fed into
 * a Device. Helpers pick a free port, send with a pause and poll the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NeuroSky;
using NeuroSky.ThinkGear;
using ThinkGear.Formatters;
using ThinkGear.Libraries;
using Xunit;

namespace ThinkGear.Tests
{
    public class HeadsetTests
    {
        /// <summary>
        /// Worked against JsonRecords: the EEG power bytes 1, 2, 3 read big-endian give delta
        /// 66051, and the raw pair 0xFF, 0xFE read as a signed 16-bit value gives rawEeg -2.
        /// </summary>
        static readonly DataRow[] Rows =
        {
            new DataRow(Code.POOR_QUALITY, 0), new DataRow(Code.ESENSE_ATTENTION, 50), new DataRow(Code.ESENSE_MEDITATION, 60),
            new DataRow(Code.ASIC_EEG, new byte[] { 1, 2, 3 }.Concat(new byte[21]).ToArray()), new DataRow(Code.BLINK_STRENGTH, 90),
            new DataRow(Code.RAW_VALUE, 0xFF, 0xFE)
        };

        /// <summary>
        /// Each record ends with a carriage return. eSense, eegPower and poorSignalLevel share the
        /// first record, while blink strength and the raw value each get their own.
        /// </summary>
        const string JsonRecords = "{\"eSense\":{\"attention\":50,\"meditation\":60},\"eegPower\":{\"delta\":66051,\"theta\":0,\"lowAlpha\":0,\"highAlpha\":0,\"lowBeta\":0,\"highBeta\":0,\"lowGamma\":0,\"highGamma\":0},\"poorSignalLevel\":0}\r{\"blinkStrength\":90}\r{\"rawEeg\":-2}\r";

        /// <summary>
        /// Holds two frames, each opening with 0xAA 0xAA; the second carries the raw value bytes
        /// 0xFF 0xFE.
        /// </summary>
        static readonly byte[] BinaryFrames = new byte[] { 0xAA, 0xAA, 0x02, 0x00, 0x04, 50, 0x05, 60, 0x81, 32, 0x47, 0x81, 0x01, 0x80 }
            .Concat(new byte[28]).Concat(new byte[] { 0xAA, 0xAA, 0x80, 0x02, 0xFF, 0xFE }).ToArray();

        [Fact]
        public void RowsBecomeJsonRecordsAndBinaryFrames()
        {
            // With raw output enabled, the expected output includes the rawEeg record and the raw
            // frame.
            Assert.Equal(JsonRecords, new JsonPacketFormatter { EnableRawOutput = true }.PacketizeString(Rows));
            Assert.Equal(BinaryFrames, new ConnectorBinaryPacketFormatter { EnableRawOutput = true }.Packetize(Rows));
        }

        [Fact]
        public void RecordedSessionIsListedAndReadBack()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            var db = new BrainDb(folder);
            // Stopping when nothing is recording returns a bare carriage return.
            Assert.Equal("\r", db.handleCommand("{\"stopRecording\":true}"));

            db.handleCommand("{\"startRecording\":{\"eSense\":true,\"poorSignalLevel\":true,\"blinkStrength\":true},\"applicationName\":\"focus\"}");
            // A second start while a session is open is refused with a status, not queued.
            Assert.Equal("{\"status\":\"recording already\"}\r", db.handleCommand("{\"startRecording\":{\"rawEeg\":true},\"applicationName\":\"focus\"}"));
            db.recordData(Rows);
            Assert.StartsWith("{\"timeStamp\":", db.handleCommand("{\"eventType\":\"start\"}"));
            var stopped = db.handleCommand("{\"stopRecording\":true}");
            Assert.Contains("\"status\":\"recordingStopped\",\"sessionId\":1", stopped);

            db.handleCommand("{\"startRecording\":{\"rawEeg\":true},\"applicationName\":\"other\"}");
            db.handleCommand("{\"cancelRecording\":true}");
            Assert.StartsWith("{\"availableSessionIds\":[{\"sessionId\":1,\"timeStamp\":", db.handleCommand("{\"getSessionIds\":\"focus\"}"));
            var session = db.handleCommand("{\"getSessionId\":1,\"applicationName\":\"focus\"}");
            // Only the fields asked for at start are stored: attention, meditation and poor signal
            // land together, and blink strength comes separately.
            Assert.Contains("\"eSense\":{\"attention\":50,\"meditation\":60},\"poorSignalLevel\":0}", session);
            Assert.Contains("\"blinkStrength\":90}", session);
            Assert.Contains("\"event\":{\"eventType\":\"start\"}", session);
            // The session that was started for "other" and then cancelled leaves no file under
            // that application's folder.
            Assert.False(File.Exists(Path.Combine(folder, "Sessions", "1", "other", "1.json")));

            // A session just started is listed, and read back, with nothing in it yet.
            db.handleCommand("{\"startRecording\":{\"rawEeg\":true},\"applicationName\":\"focus\"}");
            // A session still recording is listed with a null timeStamp.
            Assert.Contains("{\"sessionId\":2,\"timeStamp\":null}", db.handleCommand("{\"getSessionIds\":\"focus\"}"));
            Assert.StartsWith("{\"sessionId\":2,\"data\":[]}", db.handleCommand("{\"getSessionId\":2,\"applicationName\":\"focus\"}"));
            db.handleCommand("{\"stopRecording\":true}");
        }

        [Fact]
        public void BridgeClientGetsTheHeadsetRowsAsJsonThenAsBinary()
        {
            var port = FreePort();
            var headset = new Device("/dev/ttyUSB0");
            // The bridge is expected to find its headset through this static property; the finally
            // block clears it so later tests do not see this device.
            Connector.AttachedHeadset = headset;
            var bridge = new Bridge();
            bridge.Start(Bridge.DEFAULT_HOST, port);
            try
            {
                using (var client = new TcpClient(Bridge.DEFAULT_HOST, port))
                {
                    var stream = client.GetStream();
                    // Waits up to 10 seconds, in 100 ms steps, for the bridge to report the
                    // headset as connected.
                    for (var waited = 0; waited < 100 && !bridge.IsHeadsetConnected; waited++)
                        Thread.Sleep(100);
                    Assert.True(bridge.IsHeadsetConnected);

                    // Unparseable text goes first, and the client must still get data after it, so
                    // a bad configuration must not drop the connection.
                    Send(stream, "not a configuration");
                    Send(stream, "{\"enableRawOutput\":true,\"format\":\"Json\"}");
                    Assert.True(ReceivesWhileFed(headset, stream, Encoding.UTF8.GetBytes(JsonRecords)));
                    Send(stream, "{\"enableRawOutput\":true,\"format\":\"BinaryPacket\"}");
                    Assert.True(ReceivesWhileFed(headset, stream, BinaryFrames));
                }
            }
            finally
            {
                bridge.Stop();
                Connector.AttachedHeadset = null;
            }
        }

        [Fact]
        public void BridgeWithoutHeadsetKeepsItsClientAliveWhileScanningAndStops()
        {
            var port = FreePort();
            var bridge = new Bridge();
            var scanErrors = 0;
            // The handler may be raised off the test thread, so the counter is changed with
            // Interlocked and read with Volatile.
            bridge.HeadsetConnectionError += (sender, e) => Interlocked.Increment(ref scanErrors);
            bridge.Start(Bridge.DEFAULT_HOST, port);
            using (var client = new TcpClient(Bridge.DEFAULT_HOST, port))
            {
                var stream = client.GetStream();
                stream.ReadTimeout = 5000;
                var keepAlive = new byte[4];
                for (var read = 0; read < keepAlive.Length; )
                    read += stream.Read(keepAlive, read, keepAlive.Length - read);
                // Before any headset is found, the client's first four bytes must be this
                // keep-alive frame.
                Assert.Equal(new byte[] { 0xaa, 0xaa, 0x02, 200 }, keepAlive);
                for (var waited = 0; waited < 50 && Volatile.Read(ref scanErrors) == 0; waited++)
                    Thread.Sleep(100);
                Assert.True(Volatile.Read(ref scanErrors) > 0);

                // Stop runs on a task with a 5 second limit, so a hanging shutdown fails the test
                // instead of blocking it.
                Assert.True(System.Threading.Tasks.Task.Run(bridge.Stop).Wait(5000));
                Assert.False(bridge.IsStarted);
                var errorsAtStop = Volatile.Read(ref scanErrors);
                Thread.Sleep(1500);
                // No further scan errors after 1.5 seconds show that scanning ended with Stop.
                Assert.Equal(errorsAtStop, Volatile.Read(ref scanErrors));
            }
        }

        static int FreePort()
        {
            // Binding to port 0 lets the operating system choose an unused port, which is then
            // released for the bridge to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static void Send(Stream stream, string message)
        {
            var bytes = Encoding.UTF8.GetBytes(message);
            stream.Write(bytes, 0, bytes.Length);
            // The pause gives the bridge time to act on one message before the next one arrives.
            Thread.Sleep(300);
        }

        /// <summary>
        /// Each of up to 50 rounds feeds Rows to the device, waits 100 ms, and drains whatever the
        /// socket holds. It then looks for the expected bytes as one contiguous run anywhere in all
        /// the data collected so far, because output from earlier rounds or an earlier format can
        /// come first.
        /// </summary>
        static bool ReceivesWhileFed(Device headset, NetworkStream stream, byte[] expected)
        {
            var received = new List<byte>();
            var buffer = new byte[4096];
            for (var round = 0; round < 50; round++)
            {
                headset.Receive(Rows);
                Thread.Sleep(100);
                while (stream.DataAvailable)
                    received.AddRange(buffer.Take(stream.Read(buffer, 0, buffer.Length)));
                var all = received.ToArray();
                for (var start = 0; start + expected.Length <= all.Length; start++)
                    if (all.Skip(start).Take(expected.Length).SequenceEqual(expected))
                        return true;
            }
            // About 5 seconds of feeding without a match fails the check.
            return false;
        }
    }
}
