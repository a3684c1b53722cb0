/*
 * Properties detected in a 2D job: languages, page count, copies, duplex and color flags, and the
 * paper formats used.
 */
using System.Collections.Generic;
using System.Linq;

namespace Contracts
{
    public class PrintJobProperties
    {
        public readonly List<JobLanguage> JobLanguages;
        /// <summary>
        /// For non-3D jobs, PrintJob.Apply uses this count when it computes the page range.
        /// </summary>
        public readonly int PageCount;
        public readonly int CopiesCount;
        public readonly bool IsDuplex;
        public readonly bool IsColor;
        public readonly List<PaperFormat> PaperFormats;

        public PrintJobProperties(
            List<JobLanguage> jobLanguages, 
            int pageCount, 
            int copiesCount, 
            bool isDuplex, 
            bool isColor, 
            List<PaperFormat> paperFormats)
        {
            JobLanguages = jobLanguages;
            PageCount = pageCount;
            CopiesCount = copiesCount;
            IsDuplex = isDuplex;
            IsColor = isColor;
            PaperFormats = paperFormats;
        }

        public override string ToString()
        {
            return string.Format(
                "JobLanguages=[{0}], PageCount=[{1}], CopiesCount=[{2}], IsDuplex=[{3}], IsColor=[{4}], PaperFormats=[{5}]",
                string.Join(", ", JobLanguages),
                PageCount,
                CopiesCount,
                IsDuplex,
                IsColor,
                string.Join(", ", PaperFormats));
        }

        /// <summary>
        /// Fallback with the given languages: 0 pages, 1 copy, not duplex, color, and an empty
        /// paper-format list.
        /// </summary>
        public static PrintJobProperties WithDefaults(List<JobLanguage> languages)
        {
            return new PrintJobProperties(languages,0, 1, false, true, new List<PaperFormat>());
        }
    }
}
