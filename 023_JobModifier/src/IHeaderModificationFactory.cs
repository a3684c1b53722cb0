/*
 * Builds the per-request list of header modification groups for HeaderModifier.
 */
namespace JobModifier
{
    using System.Collections.Generic;
    using Contracts;

    public interface IHeaderModificationFactory
    {
        List<IHeaderModificationGroup> Create(PrintRequest request);
    }
}
