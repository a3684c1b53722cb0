/*
 * Languages and formats a print job may be written in, plus Other and Autodetect entries. Members
 * take integer values in declaration order from 0, so inserting one shifts every later value.
 */
namespace Contracts
{
    public enum JobLanguage
    {
        Pjl,
        Pcl,
        PclXl,
        HpGl,
        Emf,
        PostScript,
        Pdf,
        Prescribe,
        Rtl,
        Pcl3Gui,
        PclXlVu,
        HiperC,
        Qpdl,
        Escp,
        Rpcs,
        Cpca,
        Zimf,
        Xps,
        Tiff,
        Cgm,
        OceJob,
        Rpdl,
        Splc,
        ZjStream,
        Xpif,
        Jdf,
        Spl,
        Ejl,
        Other,
        PsLevel3,
        Por,
        PsPs3,
        Autodetect,
        OpenXps,
        PclXlRoamDocuments
    }
}
