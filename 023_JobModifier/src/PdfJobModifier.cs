/*
 * Optionally cuts a PDF job down to a page range after the base initialization.
 */
namespace JobModifier
{
    using System.IO;
    using Configuration;
    using Contracts;
    using global::JobModifier;
    using global::JobModifier.AsposeLicense;
    using PdfEditor = Aspose.Pdf.Facades.PdfFileEditor;

    public class PdfJobModifier : JobModifier
    {
        public PdfJobModifier(IDeliveryConfiguration deliveryConfiguration, IHeaderModifier headerModifier, IXcptModifier xcptModifier)
            : base(deliveryConfiguration, headerModifier, xcptModifier)
        {
        }

        protected override Stream Initialize(Stream jobData)
        {
            var stream = base.Initialize(jobData);
            var pageRange = this.request.PrintJob.FinishingOptions.PageRange;
            // Extraction happens only when both ends are set. For example, First 2 and Last 4
            // extract pages 2 to 4 into a new stream. Otherwise the stream from base.Initialize is
            // returned unchanged, and the license is activated only on the extraction path.
            if (pageRange.First != null && pageRange.Last != null)
            {
                LicenseActivator.Activate(this.deliveryConfiguration.AsposeLicensePassword);

                var outStream = new MemoryStream();
                if (!new PdfEditor().Extract(stream, pageRange.First.Value, pageRange.Last.Value, outStream))
                {
                    throw new System.ApplicationException("Failed to apply page range");
                }

                // Rewound so that readers start at the first byte of the extracted PDF.
                outStream.Seek(0, SeekOrigin.Begin);

                return outStream;
            }

            return stream;
        }
    }
}
