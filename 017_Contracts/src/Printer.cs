/*
 * Describes a target printer: how to reach it, its vendor and delivery method, accounting flag,
 * queue, job text encoding and allowed system tags. The constructor turns the encoding name into
 * an Encoding. When the name cannot be resolved, it falls back to UTF-8 and logs at debug level.
 * Identity rests on HostName alone, so Equals and GetHashCode treat entries with the same host but
 * different ports as one printer, for example in a HashSet.
 */
using Newtonsoft.Json;
using NLog;
using System.Text;

namespace Contracts
{
    public class Printer
    {
        //Base properties
        public string HostName { get; }
        public int Port { get; }
        public PrinterVendor Vendor { get; }
        public DeliveryMethod DeliveryMethod { get; }
        public bool OfflineAccounting { get; }

        //Other 
        public string Name { get; }
        public string Location { get; }
        public string PrintQueue { get; }

        [JsonConverter(typeof(EncodingConverter))]
        public Encoding JobEncoding { get; }

        /// <summary>
        /// Read and written in JSON under allowSystemTags rather than the property name.
        /// </summary>
        [JsonProperty("allowSystemTags")]
        public Tag[] SystemTags { get; }

        /// <summary>
        /// The only settable property; every new instance starts out available.
        /// </summary>
        public bool IsAvailable { get; set; }

        public Printer(string hostName,
            int port,
            PrinterVendor vendor,
            DeliveryMethod deliveryMethod,
            string name,
            string location,
            bool offlineAccounting,
            string jobEncoding,
            string printQueue,
            Tag[] systemTags)
        {
            HostName = hostName;
            Port = port;
            Vendor = vendor;
            DeliveryMethod = deliveryMethod;
            Name = name;
            Location = location;
            OfflineAccounting = offlineAccounting;
            JobEncoding = ParseEncoding(jobEncoding);
            PrintQueue = printQueue;
            SystemTags = systemTags;

            IsAvailable = true;
        }

        private Encoding ParseEncoding(string jobEncoding)
        {
            try
            {
                // Encoding.GetEncoding throws for a null or unrecognised name. The catch takes
                // every exception and returns UTF-8, so construction never fails on this value.
                return Encoding.GetEncoding(jobEncoding);
            }
            catch
            {
                logger.Debug($"Printer encoding [{jobEncoding}] cannot be parsed, using UTF-8.");
                return Encoding.UTF8;
            }
        }

        public override string ToString()
        {
            // SystemTags may be null and then prints as an empty list.
            var systemTags = SystemTags != null ? string.Join(",", SystemTags) : string.Empty;
            return $"Host=[{HostName}:{Port}], Vendor=[{Vendor}], DeliveryMethod=[{DeliveryMethod}], Name=[{Name}], Location=[{Location}], OfflineAccounting=[{OfflineAccounting}], JobEncoding=[{JobEncoding}], " +
                $"PrintQueue=[{PrintQueue}], SystemTags=[{systemTags}]";
        }

        public override bool Equals(object obj)
        {
            return (obj as Printer)?.HostName == HostName;
        }

        public override int GetHashCode()
        {
            // HostName must be non-null here. The hash uses the same single field as Equals, so
            // equal printers always hash alike.
            return HostName.GetHashCode();
        }

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    }

    public enum PrinterVendor
    {
        Unknown,
        KonicaMinolta,
        Xerox,
        Toshiba,
        Sharp,
        Ricoh,
        Samsung,
        Develop,
        Olivetti,
        FujiXerox,
        FujiXeroxXcp,
        Oki,
        Lexmark,
        TelvaTo,
        OkiSxp,
        HP,
        Epson,
        XeroxVersalink,
        TriumphAdler,
        NakaKodex
    }
}
