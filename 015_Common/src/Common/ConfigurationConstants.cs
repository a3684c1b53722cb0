/*
 * Shared identifiers: the spooler's configuration id and its service name.
 */
namespace Common
{
    public static class ConfigurationConstants
    {
        public static readonly string FlexiSpoolerConfigurationId = "FLEXI_SPOOLER";
        public static readonly string FlexiSpoolerServiceName = "TorleTecSQ-FSP";
    }
}
