/*
 * Modifications that share one insertion line prefix for adding missing entries.
 */
namespace JobModifier
{
    using System.Collections.Generic;

    public interface IHeaderModificationGroup
    {
        List<HeaderModification> Modifications { get; }

        string InsertionLinePrefix { get; }
    }
}
