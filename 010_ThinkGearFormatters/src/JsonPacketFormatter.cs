namespace ThinkGear.Formatters
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using NeuroSky.ThinkGear;
    using Jayrock.Json.Conversion;

    /// <summary>
    /// Builds text records, one per output object, each followed by a carriage return; the result
    /// is UTF-8 bytes.
    /// </summary>
    public class JsonPacketFormatter : IPacketGenerator
    {
        //Controls whether we include raw packets with out output or not
        private bool rawOutputEnabled = false;

        /// <summary>
        /// Constructor for the packet formatter
        /// </summary>
        public JsonPacketFormatter() { }

        /// <summary>
        /// Gets or sets a value indicating if raw packets should be included with output
        /// </summary>
        public bool EnableRawOutput
        {
            get { return rawOutputEnabled; }
            set { this.rawOutputEnabled = value; }
        }

        /// <summary>
        /// Generate packet data from the array of incoming data
        /// </summary>
        /// <param name="dataRow">Incoming data rows to process</param>
        /// <returns>Binary encoded packets</returns>
        public byte[] Packetize(DataRow[] dataRows)
        {
            // Collects one serialized record per finished packet, blink or raw reading, in arrival
            // order.
            List<String> jsonStrings = new List<String>();
            // Pending combined packet; it stays null until a focus, relaxation, signal, or
            // band-power row arrives, so a call with only blink or raw rows emits no empty record.
            MindSetPacket s = null;

            // The raw and blink objects are reused for every row, since each is serialized right
            // after its field is set.
            RawPacket r = new RawPacket();
            BlinkPacket b = new BlinkPacket();

            for (int i = 0; i < dataRows.Length; i++)
            {
                DataRow dr = dataRows[i];

                //If the packet is null, we need to allocate a new one
                InitializePacket(ref s, dr.Type);

                switch(dr.Type)
                {
                    case Code.ESENSE_ATTENTION:
                        s.eSense.attention = dr.Data[0];
                        break;
                    case Code.ESENSE_MEDITATION:
                        s.eSense.meditation = dr.Data[0];
                        break;
                    case Code.POOR_QUALITY:
                        s.poorSignalLevel = dr.Data[0];
                        break;
                    case Code.MODULE_EEG_VALUES:
                        break;
                    case Code.MODULE_CODE:
                        break;
                    case Code.ASIC_EEG:
                        // Each band is three big-endian bytes, so Data needs at least 24 bytes.
                        // For example 0x01,0x02,0x03 gives 65536 + 512 + 3 = 66051.
                        s.eegPower.delta     = (uint)(((dr.Data[0] << 16) + (dr.Data[1] << 8) + (dr.Data[2])));
                        s.eegPower.theta     = (uint)(((dr.Data[3] << 16) + (dr.Data[4] << 8) + (dr.Data[5])));
                        s.eegPower.lowAlpha  = (uint)(((dr.Data[6] << 16) + (dr.Data[7] << 8) + (dr.Data[8])));
                        s.eegPower.highAlpha = (uint)(((dr.Data[9] << 16) + (dr.Data[10] << 8) + (dr.Data[11])));
                        s.eegPower.lowBeta   = (uint)(((dr.Data[12] << 16) + (dr.Data[13] << 8) + (dr.Data[14])));
                        s.eegPower.highBeta  = (uint)(((dr.Data[15] << 16) + (dr.Data[16] << 8) + (dr.Data[17])));
                        s.eegPower.lowGamma  = (uint)(((dr.Data[18] << 16) + (dr.Data[19] << 8) + (dr.Data[20])));
                        s.eegPower.highGamma = (uint)(((dr.Data[21] << 16) + (dr.Data[22] << 8) + (dr.Data[23])));
                        break;
                    // A blink first closes any pending combined packet, so its readings come
                    // before the blink in the output.
                    case Code.BLINK_STRENGTH:
                        //If we have a valid packet, write it out
                        if (s != null)
                        {
                            jsonStrings.Add(JsonConvert.ExportToString(s));
                            s = null;
                        }

                        //If a blink packet is coming, write that out as well
                        b.blinkStrength = dr.Data[0];
                        jsonStrings.Add(JsonConvert.ExportToString(b));
                        break;
                    // A raw reading also closes the pending packet, even when raw output is off,
                    // so combined records end at raw sample boundaries.
                    case Code.RAW_VALUE:
                        //If we have a valid packet, write it out
                        if (s != null)
                        {
                            jsonStrings.Add(JsonConvert.ExportToString(s));
                            s = null;
                        }

                        //Check if we've received a raw packet in the stream, and append it to the output
                        //only if that feature has been requested
                        if(rawOutputEnabled)
                        {
                            // Two big-endian bytes are cast to short, so 0xFF,0xFE gives -2. The
                            // value is then stored as a float field.
                            r.rawEeg = (short)((dr.Data[0] << 8) + (dr.Data[1]));
                            jsonStrings.Add(JsonConvert.ExportToString(r));
                        }
                        break;
                    default:
                        break;
                } //end switch
            } //end for

            //We got to the end of the packet stream with a packet still pending, so write it out
            if (s != null)
            {
                jsonStrings.Add(JsonConvert.ExportToString(s));
                s = null;
            }

            // An empty record list gives an empty byte array rather than a lone carriage return.
            String result;
            if (jsonStrings.Count > 0)
                result = String.Join("\r", jsonStrings.ToArray()) + "\r";
            else
                result = "";

            //Convert the output to a byte array, with proper encoding and return it.
            return Encoding.UTF8.GetBytes(result);
        }

        /// <summary>
        /// The records of Packetize as text.
        /// </summary>
        public string PacketizeString(DataRow[] dataRows)
        {
            return Encoding.UTF8.GetString(Packetize(dataRows));
        }

        /// <summary>
        /// Allocates p only when it is null and only for the codes listed, so an existing packet
        /// keeps collecting later rows.
        /// </summary>
        private void InitializePacket(ref MindSetPacket p, Code t)
        {
            switch(t)
            {
                case Code.ESENSE_ATTENTION:
                case Code.ESENSE_MEDITATION:
                case Code.POOR_QUALITY:
                case Code.MODULE_EEG_VALUES:
                case Code.ASIC_EEG:
                    if (p == null)
                        p = new MindSetPacket();
                    break;
            }
        }
    
        //Output Packets for JSON encoding
        public class RawPacket
        {
            public float rawEeg;
        }

        public class BlinkPacket
        {
            public Int32 blinkStrength;
        }

        public class MindSetPacket
        {
            public class ESensePacket
            {
                public Int32 attention;
                public Int32 meditation;
            }
            /// <summary>
            /// Current eSense values
            /// </summary>
            public ESensePacket eSense;

            public EEGValues eegPower;
            public Int32 poorSignalLevel;

            public MindSetPacket()
            {
                this.eSense = new ESensePacket();
                this.eegPower = new EEGValues();
            }

        }

    }

}
