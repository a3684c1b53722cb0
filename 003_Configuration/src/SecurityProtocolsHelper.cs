/*
 * Turns the text of the fspHttpsSecurityProtocols key, used by IHttpConfiguration, into
 * SecurityProtocolType flags. A value the enum parser accepts is used as is. Otherwise the
 * comma-separated names it recognizes are combined, and when none are recognized TLS 1.0, 1.1 and
 * 1.2 are enabled together.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using NLog;

namespace Configuration
{
    internal static class SecurityProtocolsHelper
    {
        public const string HttpsSecurityProtocolsKeyName = "fspHttpsSecurityProtocols";
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public static SecurityProtocolType Parse(ConfigurationValue value)
        {
            // Uses the local value whenever one exists, regardless of overridability.
            if (!value.HasLocal)
            {
                return Parse(value.Remote as string);
            }

            return Parse(value.Local as string);
        }

        public static SecurityProtocolType Parse(string value)
        {
            var defaultBehavior = SecurityProtocolType.SystemDefault;
            // Accepts a single name in any case, a comma list of valid names, or a number.
            if (Enum.TryParse(value, true, out defaultBehavior))
            {
                logger.Debug($"Security protocols parsed as [{defaultBehavior}].");
                return defaultBehavior;
            }

            var lowerCaseEnumValues = Enum.GetNames(typeof(SecurityProtocolType)).Select(e => e.ToLowerInvariant());
            var protocolStrings = (value ?? string.Empty).Split(new[] { ',' }).Select(s => s.Trim().ToLowerInvariant())
                .Where(s => lowerCaseEnumValues.Contains(s));
            // Nothing recognized, including a null or empty value: e.g. "bogus" gives Tls | Tls11
            // | Tls12.
            if (!protocolStrings.Any())
            {
                defaultBehavior = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                logger.Warn($"Security protocols value [{value}] not match any of security protocols, using [{defaultBehavior}].");
                return defaultBehavior;
            }

            // A failed TryParse left the variable at zero, so the result holds only the listed
            // flags: "Tls12, bogus" gives Tls12.
            foreach (var protocolString in protocolStrings)
            {
                defaultBehavior |= (SecurityProtocolType)Enum.Parse(typeof(SecurityProtocolType), protocolString, true);
            }
            logger.Warn($"Security protocols value [{value}] is partially corrupted, using parsed value [{defaultBehavior}].");
            return defaultBehavior;
        }
    }
}
