// Stand-in for the NeuroSky ThinkGear headset driver (a device; not in the repo, not served). It
// reads no serial port: the headset is whatever Device is set as Connector.AttachedHeadset, and
// its data rows are those handed to Device.Receive by whoever plays the headset.
using System;
using System.IO.Ports;
using System.Threading;

namespace NeuroSky.ThinkGear
{
    /// <summary>Row codes, valued as the ThinkGear protocol's payload codes.</summary>
    public enum Code : byte
    {
        BATTERY = 0x01,
        POOR_QUALITY = 0x02,
        ESENSE_ATTENTION = 0x04,
        ESENSE_MEDITATION = 0x05,
        BLINK_STRENGTH = 0x16,
        RAW_VALUE = 0x80,
        MODULE_EEG_VALUES = 0x81,
        ASIC_EEG = 0x83,
        MODULE_CODE = 0xF0
    }

    public struct DataRow
    {
        public Code Type;
        public byte[] Data;

        public DataRow(Code type, params byte[] data)
        {
            Type = type;
            Data = data;
        }
    }

    public class Device
    {
        public class DataEventArgs : EventArgs
        {
            public DataRow[] DataRowArray { get; }
            public DataEventArgs(DataRow[] rows) => DataRowArray = rows;
        }

        public string PortName { get; }
        public event EventHandler DataReceived;

        public Device(string portName) => PortName = portName;

        /// <summary>Hands rows to the listeners as if the headset had sent them.</summary>
        public void Receive(params DataRow[] rows) => DataReceived?.Invoke(this, new DataEventArgs(rows));
    }

    public class Connector
    {
        public class ConnectionEventArgs : EventArgs
        {
            public object Connection { get; }
            public ConnectionEventArgs(object connection) => Connection = connection;
        }

        public class DeviceEventArgs : EventArgs
        {
            public Device Device { get; }
            public DeviceEventArgs(Device device) => Device = device;
        }

        /// <summary>The headset a scan finds; none when null.</summary>
        public static Device AttachedHeadset { get; set; }

        public event EventHandler DeviceConnected;
        public event EventHandler DeviceConnectFail;
        public event EventHandler DeviceDisconnected;
        public event EventHandler DeviceValidating;

        public bool IsScanning { get; private set; }

        // How long a scan takes before it reports, as a driver probing its ports does.
        private const int ScanMilliseconds = 500;

        // Bumped by Close, so that a scan still under way then reports nothing.
        private volatile int scans;

        /// <summary>Starts a scan that reports later, from its own thread.</summary>
        public void ConnectScan()
        {
            IsScanning = true;
            var scan = scans;
            new Thread(() =>
            {
                Thread.Sleep(ScanMilliseconds);
                if (scan != scans)
                    return;
                var headset = AttachedHeadset;
                if (headset != null)
                    DeviceValidating?.Invoke(this, new ConnectionEventArgs(new SerialPort(headset.PortName)));
                IsScanning = false;
                if (headset != null)
                    DeviceConnected?.Invoke(this, new DeviceEventArgs(headset));
                else
                    DeviceConnectFail?.Invoke(this, EventArgs.Empty);
            }) { IsBackground = true }.Start();
        }

        public void Disconnect(Device device) => DeviceDisconnected?.Invoke(this, new DeviceEventArgs(device));

        public void Close()
        {
            scans++;
            IsScanning = false;
        }
    }
}
