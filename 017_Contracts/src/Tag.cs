/*
 * Labels used for printer system tags and job tags: language names, capability flags, forcing
 * options, finishing kinds and others. Values are positional from 0, so reordering changes the
 * stored numbers.
 */
namespace Contracts
{
    public enum Tag
    {
        PostScript,
        Pcl5,
        PclXl,
        Prescribe,
        Pjl,
        Hpgl,
        Rpcs,
        Other,

        Cpca,
        Pdf,
        Qpdl,
        Pcl3Gui,

        HasA3,
        HasDuplex,

        EcoMode,
        Colour,
        DeleteJob,
        Virtual,
        DoNotForce,
        ForceBW,
        ForceDuplex,
        Mobile,
        ForceSimplex,
        XcptXerox,

        Stapling,
        Punching,
        Folding,
        Binding,
        
        Xps,

        Print3D,

        PwgRasterWrapPdf,
        SchemaCpPrintV2
    }
}
