/*
 * Produces modified text for an XcptInJob under a print request.
 */
namespace JobModifier
{
    using Common;
    using Contracts;

    public interface IXcptModifier
    {
        string ModifyXcpt(XcptInJob xcpt, PrintRequest request);
    }
}
