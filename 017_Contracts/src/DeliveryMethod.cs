/*
 * Ways of sending a job to a printer: raw stream, IPP or IPPS.
 */
namespace Contracts
{
    public enum DeliveryMethod
    {
        Raw,
        Ipp,
        Ipps
    }
}
