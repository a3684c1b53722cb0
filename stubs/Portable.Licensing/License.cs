// Stand-in for Portable.Licensing, the signed licence file library (not served). It reads a
// licence's fields from its XML. It holds no keys and checks no signature, so no licence it reads
// is ever genuine.
using System;
using System.Globalization;
using System.Xml.Linq;

namespace Portable.Licensing
{
    public enum LicenseType
    {
        Trial = 1,
        Standard = 2,
    }

    public class Customer
    {
        public string Name { get; set; }
        public string Email { get; set; }
    }

    public class License
    {
        public Guid Id { get; private set; }
        public LicenseType Type { get; private set; }
        public DateTime Expiration { get; private set; }
        public Customer Customer { get; private set; }

        /// <summary>
        /// Reads a licence: &lt;License&gt; with Id, Type, Expiration and Customer (Name, Email).
        /// </summary>
        public static License Load(string xml)
        {
            var root = XElement.Parse(xml);
            string Value(string name) => root.Element(name)?.Value;
            return new License
            {
                Id = Guid.TryParse(Value("Id"), out var id) ? id : Guid.Empty,
                Type = Enum.TryParse(Value("Type"), out LicenseType type) ? type : LicenseType.Standard,
                Expiration = DateTime.TryParse(Value("Expiration"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var expiration) ? expiration : DateTime.MinValue,
                Customer = new Customer { Name = root.Element("Customer")?.Element("Name")?.Value, Email = root.Element("Customer")?.Element("Email")?.Value },
            };
        }

        /// <summary>
        /// Whether the licence was signed with the private key of the public key given. The
        /// stand-in cannot check a signature: it verifies none.
        /// </summary>
        public bool VerifySignature(string publicKey)
        {
            return false;
        }
    }
}
