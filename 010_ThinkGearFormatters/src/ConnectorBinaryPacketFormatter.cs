namespace ThinkGear.Formatters
{
    using System;
    using System.Collections.Generic;
    using NeuroSky.ThinkGear;

    /// <summary>
    /// Builds binary frames that start with 0xAA 0xAA. Focus, relaxation and signal rows share one
    /// header until a band-power or raw row closes the frame.
    /// </summary>
    public class ConnectorBinaryPacketFormatter : IPacketGenerator
    {
        //The sync header that comes before every packet
        private byte[] header = {0xAA, 0xAA};

        public enum PayloadCodes : byte
        {
            Battery = 0x01,
            PoorSignal = 0x02,
            Attention = 0x04,
            Meditation = 0x05,
            Raw = 0x80,
            /// <summary>
            /// This value, 0x81, is the code written before band-power bytes here, unlike 0x83 in
            /// the parser's table.
            /// </summary>
            EEGValues = 0x81
        }

        //Controls whether we include raw packets with out output or not
        private bool rawOutputEnabled = false;
        /// <summary>
        /// Reused across rows and calls, so it holds the most recent band-power values.
        /// </summary>
        private EEGValues e = new EEGValues();

        public bool EnableRawOutput
        {
            get { return rawOutputEnabled; }
            set { rawOutputEnabled = value; }
        }

        public byte[] Packetize(DataRow[] dataRows)
        {
            //Start with an empty list
            List<byte> packet = new List<byte>();
            bool needHeader = false;

            //Process the data rows
            for (int i = 0; i < dataRows.Length; i++)
            {
                DataRow dr = dataRows[i];

                switch (dr.Type)
                {
                    //Ignore these
                    case Code.MODULE_CODE:
                    case Code.MODULE_EEG_VALUES:
                        break;

                    //These are strong single byte codes, so we need to prepend a header
                    case Code.POOR_QUALITY:
                    case Code.ESENSE_ATTENTION:
                    case Code.ESENSE_MEDITATION:
                        // needHeader is true once a frame is open. The header is written only
                        // before the first short row of a frame.
                        if (needHeader == false)
                        {
                            packet.AddRange(this.header);
                            needHeader = true;
                        }
                        // The enum value of the row type is written directly as the one-byte
                        // payload code.
                        packet.Add((byte)dr.Type);
                        packet.Add(dr.Data[0]);
                        break;

                    //The internal values are just straight dumps of values, so we don't prefix these
                    case Code.ASIC_EEG:
                        // A sync header is written here only when no frame is open; otherwise band
                        // power joins the current frame.
                        if (needHeader == false)
                        {
                            packet.AddRange(this.header);
                        }
                        packet.Add((byte)PayloadCodes.EEGValues);

                        e.delta     = (uint)(((dr.Data[0] << 16) + (dr.Data[1] << 8) + (dr.Data[2])));
                        e.theta     = (uint)(((dr.Data[3] << 16) + (dr.Data[4] << 8) + (dr.Data[5])));
                        e.lowAlpha  = (uint)(((dr.Data[6] << 16) + (dr.Data[7] << 8) + (dr.Data[8])));
                        e.highAlpha = (uint)(((dr.Data[9] << 16) + (dr.Data[10] << 8) + (dr.Data[11])));
                        e.lowBeta   = (uint)(((dr.Data[12] << 16) + (dr.Data[13] << 8) + (dr.Data[14])));
                        e.highBeta  = (uint)(((dr.Data[15] << 16) + (dr.Data[16] << 8) + (dr.Data[17])));
                        e.lowGamma  = (uint)(((dr.Data[18] << 16) + (dr.Data[19] << 8) + (dr.Data[20])));
                        e.highGamma = (uint)(((dr.Data[21] << 16) + (dr.Data[22] << 8) + (dr.Data[23])));

                        packet.AddRange(this.GetEEGBytes(e));
                        // Marks the frame as open, so short rows that follow do not get a new
                        // header.
                        needHeader = true;
                        break;

                    //If we get a raw packet, check if enabled, then stick it on the end and send it out immediately
                    case Code.RAW_VALUE:
                        if (EnableRawOutput)
                        {
                            packet.AddRange(this.header);
                            packet.Add((byte)PayloadCodes.Raw);
                            packet.Add((byte)2);
                            packet.Add(dr.Data[0]);
                            packet.Add(dr.Data[1]);
                        }
                        // A raw row always ends the current frame, even when it is not written, so
                        // the next short row starts a new header.
                        needHeader = false;
                        break;

                    //Ignore all other codes
                    default:
                        break;
                } //end switch
            } //end for
            return packet.ToArray();
        }

        /// <summary>
        /// Returns 33 bytes: a length byte of 32, then 8 floats of 4 bytes each in big-endian
        /// order.
        /// </summary>
        public byte[] GetEEGBytes(EEGValues e)
        {
            float[] n;
            n = e.ToArray();

            // The size is fixed for the 8 values that ToArray returns.
            byte[] b = new byte[33];
            b[0] = (byte)(n.Length * 4);

            for (int i = 0; i < n.Length; i++)
            {
                byte[] bytes = BitConverter.GetBytes(n[i]);

                // BitConverter follows the machine's byte order. Reversing on little-endian
                // machines makes the output big-endian on any host.
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(bytes);

                Array.Copy(bytes, 0, b, 1 + (i * 4), 4);
            }

            return b;
        }
    }
}
