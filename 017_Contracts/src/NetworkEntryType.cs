/*
 * Kinds of network entries, numbered from 0 in declaration order.
 */
namespace Contracts
{
    public enum NetworkEntryType
    {
        NrgGroup,
        DefaultFlexiSpooler,
        Subnet,
        Controller,
        Discovery
    }
}
