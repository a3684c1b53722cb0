// Stand-in for the IPP codec the job deliverer uses (not in the repo, not served): IPP/1.1
// messages as RFC 8010 encodes them, written to and read from an HTTP body.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using IppConverter.Exceptions;
using IppCore;
using IppCore.Core;
using IppCore.Helpers;

namespace IppCore
{
    /// <summary>Delimiter tags (below 0x10) open attribute groups; the others tag values.</summary>
    public enum IppTag : byte
    {
        OperationGroup = 0x01,
        JobGroup = 0x02,
        EndOfAttributes = 0x03,
        PrinterGroup = 0x04,
        UnsupportedGroup = 0x05,
        Integer = 0x21,
        Boolean = 0x22,
        Enum = 0x23,
        NameWithoutLanguage = 0x42,
        Keyword = 0x44,
        Uri = 0x45,
        Charset = 0x47,
        NaturalLanguage = 0x48,
        MimeType = 0x49
    }

    public enum OperationId : short
    {
        PrintJob = 0x0002,
        GetPrinterAttributes = 0x000B
    }
}

namespace IppCore.Core
{
    public enum StatusCode : short
    {
        SuccessfulOk = 0x0000
    }

    public class IppAttribute
    {
        public string Name { get; set; }
        public IppTag Tag { get; set; }
        public List<byte[]> Values { get; set; } = new List<byte[]>();

        public IppAttribute()
        {
        }

        public IppAttribute(IppTag tag, string name, byte[][] values)
        {
            Tag = tag;
            Name = name;
            Values = values.ToList();
        }
    }

    public class IppGroup
    {
        public IppTag Tag { get; set; }
        public List<IppAttribute> Attributes { get; } = new List<IppAttribute>();
    }
}

namespace IppCore.Helpers
{
    public static class EndianParser
    {
        public static int ParseInt32BigEndian(byte[] bytes, int offset)
        {
            return (bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3];
        }
    }
}

namespace IppCore.Printers.Enums
{
    public enum PrinterState
    {
        Idle = 3,
        Processing = 4,
        Stopped = 5
    }
}

namespace IppConverter.Exceptions
{
    public class IppConverterException : Exception
    {
        public IppConverterException(string message) : base(message)
        {
        }
    }
}

namespace IppConverter
{
    public class IppMessage
    {
        public byte VersionMajor { get; set; } = 1;
        public byte VersionMinor { get; set; } = 1;
        public OperationId OperationId { get; set; }
        public StatusCode StatusCode { get; set; }
        public int RequestId { get; set; }
        public List<IppGroup> Groups { get; } = new List<IppGroup>();
        public IppGroup PrinterAttributes => Groups.FirstOrDefault(g => g.Tag == IppTag.PrinterGroup);

        /// <summary>
        /// Adds the attribute to the last group if it has this tag, else to a new group.
        /// </summary>
        public void AddAttribute(IppTag group, IppAttribute attribute)
        {
            if (Groups.Count == 0 || Groups.Last().Tag != group)
                Groups.Add(new IppGroup { Tag = group });
            Groups.Last().Attributes.Add(attribute);
        }

        public void Serialize(Stream stream)
        {
            var message = new List<byte> { VersionMajor, VersionMinor };
            message.AddRange(BigEndian((short)OperationId));
            message.AddRange(BigEndian(RequestId));
            foreach (var group in Groups)
            {
                message.Add((byte)group.Tag);
                foreach (var attribute in group.Attributes)
                    for (var i = 0; i < attribute.Values.Count; i++)
                    {
                        var name = i == 0 ? Encoding.UTF8.GetBytes(attribute.Name) : new byte[0];
                        message.Add((byte)attribute.Tag);
                        message.AddRange(BigEndian((short)name.Length));
                        message.AddRange(name);
                        message.AddRange(BigEndian((short)attribute.Values[i].Length));
                        message.AddRange(attribute.Values[i]);
                    }
            }
            message.Add((byte)IppTag.EndOfAttributes);
            stream.Write(message.ToArray(), 0, message.Count);
        }

        /// <summary>
        /// Reads a message up to its end-of-attributes tag; a response carries a status code
        /// where a request carries its operation.
        /// </summary>
        public static IppMessage Parse(Stream stream, bool isResponse)
        {
            var message = new IppMessage { VersionMajor = Read(stream, 1)[0], VersionMinor = Read(stream, 1)[0] };
            var code = (short)ReadShort(stream);
            if (isResponse)
                message.StatusCode = (StatusCode)code;
            else
                message.OperationId = (OperationId)code;
            message.RequestId = EndianParser.ParseInt32BigEndian(Read(stream, 4), 0);

            IppAttribute last = null;
            var tag = Read(stream, 1)[0];
            while (tag != (byte)IppTag.EndOfAttributes)
            {
                if (tag < 0x10)
                {
                    message.Groups.Add(new IppGroup { Tag = (IppTag)tag });
                }
                else
                {
                    if (message.Groups.Count == 0)
                        throw new IppConverterException($"Value tag [{tag}] outside any attribute group.");
                    var name = Encoding.UTF8.GetString(Read(stream, ReadShort(stream)));
                    var value = Read(stream, ReadShort(stream));
                    if (name.Length == 0 && last != null)
                        last.Values.Add(value);
                    else
                        message.Groups.Last().Attributes.Add(last = new IppAttribute((IppTag)tag, name, new[] { value }));
                }
                tag = Read(stream, 1)[0];
            }
            return message;
        }

        static int ReadShort(Stream stream)
        {
            var bytes = Read(stream, 2);
            return (bytes[0] << 8) | bytes[1];
        }

        static byte[] Read(Stream stream, int count)
        {
            var bytes = new byte[count];
            for (var read = 0; read < count;)
            {
                var got = stream.Read(bytes, read, count - read);
                if (got == 0)
                    throw new IppConverterException("The IPP message ends before its end-of-attributes tag.");
                read += got;
            }
            return bytes;
        }

        static byte[] BigEndian(short value) => new[] { (byte)(value >> 8), (byte)value };

        static byte[] BigEndian(int value) => new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
    }
}
