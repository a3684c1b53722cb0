using System;
using System.IO;
using NeuroSky.ThinkGear;

namespace ThinkGear.Formatters
{
    //Custom exceptions
    public class InvalidPacketException : Exception { }
    /// <summary>
    /// Thrown by ReadByteWithException when the stream ends in the middle of a packet.
    /// </summary>
    public class UnexpectedEndOfPacketException : Exception { }
    public class InvalidPayloadTypeException : Exception { }
    public class InvalidChecksumException : Exception { }

    /// <summary>
    /// Parser for headset packet streams.
    /// </summary>
    public class MindSetPacketFormatter : IPacketParser
    {
        /// <summary>
        /// Determines whether we are looking for SYNC bytes or parsing packet payload.  
        /// </summary>
        private enum ParseStates
        {
            /// <summary>
            /// States of a parser that expects two sync bytes, then a length byte, then the
            /// payload, then a checksum.
            /// </summary>
            ScanForSync,
            ScanSecondSync,
            ScanLength,
            ScanPayload,
            ValidateChecksum
        }

        /// <summary>
        /// One-byte codes that identify data payloads inside the packet.
        /// </summary>
        public enum PayloadCodes : byte
        {
            Battery = 0x01,
            PoorSignal = 0x02,
            Attention = 0x04,
            Meditation = 0x05,
            Raw = 0x80,
            ModuleEEGValues = 0x81,
            EEGValues = 0x83
        }

        //Current state of the parser
        private ParseStates currentState = ParseStates.ScanForSync;

        //Controls whether we include raw packets with out output or not
        private bool rawOutputEnabled = false;
        public bool EnableRawOutput
        {
            get { return this.rawOutputEnabled; }
            set { this.rawOutputEnabled = value; }
        }

        //Constructor
        public MindSetPacketFormatter() { }

        /// <summary>
        /// Parse a series of bytes; no data rows are currently extracted
        /// </summary>
        /// <param name="b">The array that has the bytes for the incoming packet</param>
        /// <param name="length">How much of the array has the packet</param>
        public DataRow[] Parse(byte[] b, int length)
        {
            // Always returns an empty array whatever b and length contain; no input is read.
            return new DataRow[0];
        } //end Parse()

        //If we get EOF in the middle of reading, just throw this, and we'll deal with it at the Parse() level
        private byte ReadByteWithException(Stream str)
        {
            Int32 result = str.ReadByte();

            // Stream.ReadByte returns -1 at end of stream. This is turned into an exception so
            // that a truncated packet cannot be read as byte 0xFF.
            if (result == -1)
                throw new UnexpectedEndOfPacketException();

            return (byte)result;
        }
    } //end of MindSetPacketFormatter
} //End NameSpace
