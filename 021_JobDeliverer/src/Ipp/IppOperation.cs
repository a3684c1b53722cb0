/*
 * Builds the shared part of every IPP request message and reads values out of response attribute
 * groups. BaseIppMessage sets the version, the operation and a fresh request id, then adds the
 * charset, natural-language and printer-uri operation attributes in that order; derived operations
 * append their own attributes after these. The request counter is one static field shared by every
 * message built in the process. ParseAttribute and ParseIntegerAttribute log a warning and return
 * a caller-given default instead of throwing when the group or the attribute is missing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using IppConverter;
using IppCore;
using IppCore.Core;
using IppCore.Helpers;
using NLog;

namespace JobDeliverer.Ipp
{
    internal class IppOperation
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Static instances reused for every message built here.
        /// </summary>
        private static readonly IppAttribute charsetAttribute = new IppAttribute
        {
            Name = "attributes-charset",
            Tag = IppTag.Charset,
            Values = new List<byte[]> { Encoding.UTF8.GetBytes("utf-8") }
        };

        private static readonly IppAttribute languageAttribute = new IppAttribute
        {
            Name = "attributes-natural-language",
            Tag = IppTag.NaturalLanguage,
            Values = new List<byte[]> { Encoding.UTF8.GetBytes("en") }
        };

        private static int requestId;

        protected static IppMessage BaseIppMessage(string printerUri, OperationId operationId, string IppVersion)
        {
            // Splits a dotted version such as "1.1" into major 1 and minor 1; a value without a
            // dot, such as "2", gives 2 for both because First and Last are the same element, and
            // a non-numeric part makes byte.Parse throw.
            var versions = IppVersion.Split(new []{'.'});
            var message = new IppMessage
            {
                VersionMajor = byte.Parse(versions.First()),
                VersionMinor = byte.Parse(versions.Last()),
                OperationId = operationId,
                RequestId = GetNextRequestId()
            };
            // IPP requires attributes-charset and attributes-natural-language to be the first two
            // operation attributes, so these calls must stay ahead of any other addition.
            message.AddAttribute(IppTag.OperationGroup, charsetAttribute);
            message.AddAttribute(IppTag.OperationGroup, languageAttribute);
            message.AddAttribute(IppTag.OperationGroup, GetPrinterUriAttribute(printerUri));
            
            return message;
        }

        private static int GetNextRequestId()
        {
            requestId++;
            // If the increment wraps past int.MaxValue to a negative value, the id restarts at 1,
            // so ids stay positive.
            if (requestId < 1)
                requestId = 1;
            return requestId;
        }

        private static IppAttribute GetPrinterUriAttribute(string printerUri)
        {
            return new IppAttribute
            {
                Name = "printer-uri",
                Tag = IppTag.Uri,
                Values = new List<byte[]> { Encoding.UTF8.GetBytes(printerUri) }
            };
        }

        public static int ParseIntegerAttribute(IppGroup attributeGroup, string attributeName)
        {
            // Reads the first four bytes of the attribute's first value as a big-endian 32-bit
            // integer, the IPP encoding for integer and enum values; -1 comes back when the group
            // or the attribute is missing.
            return ParseAttribute(attributeGroup, attributeName, x => EndianParser.ParseInt32BigEndian(x, 0), -1);
        }

        protected static T ParseAttribute<T>(IppGroup attributesGroup, string attributeName, System.Func<byte[], T> converter, T defaultValue)
        {
            if (attributesGroup == null)
            {
                logger.Warn($"Parsing attribute [{attributeName}] failed. Attribute group is null.");
                return defaultValue;
            }
            // Takes the first value of each attribute with this name; only the first match is
            // converted, and later duplicates are ignored.
            var attributes = from attribute in attributesGroup.Attributes
                where attribute.Name == attributeName
                select attribute.Values.FirstOrDefault();

            // Materializes the query once so that Any and FirstOrDefault do not each run it again.
            var enumerable = attributes as IList<byte[]> ?? attributes.ToList();
            if (enumerable.Any())
            {
                return converter.Invoke(enumerable.FirstOrDefault());
            }
            logger.Warn($"Parsing attribute [{attributeName}] failed. Received ipp message does not contain this attribute.");
            return defaultValue;
        }
    }
}
