// Stand-in for Aspose.PDF (a paid library, not used here). Its licence always refuses, as no
// licence can be checked; page extraction is done by PDFsharp.
using System;
using System.IO;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Aspose.Pdf
{
    public class License
    {
        public void SetLicense(Stream licenseStream)
        {
            throw new InvalidOperationException("The PDF library licence cannot be validated.");
        }
    }
}

namespace Aspose.Pdf.Facades
{
    public class PdfFileEditor
    {
        /// <summary>
        /// Writes pages first..last (from 1) of the input document to output; false when the
        /// range is not within the document.
        /// </summary>
        public bool Extract(Stream input, int first, int last, Stream output)
        {
            var source = PdfReader.Open(input, PdfDocumentOpenMode.Import);
            if (first < 1 || first > last || last > source.PageCount)
                return false;
            var extracted = new PdfDocument();
            for (var page = first; page <= last; page++)
                extracted.AddPage(source.Pages[page - 1]);
            extracted.Save(output, false);
            return true;
        }
    }
}
