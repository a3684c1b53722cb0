/*
 * Decides, from a print request's job languages, printer tags and vendor, whether PJL or an XCPT
 * block must be added to a job, and finds and extracts an existing XCPT block in raw job bytes.
 * NeedAddXcpt builds on JobWillContainPjl, so an XCPT is added only to jobs that carry PJL or will
 * have it added. FindXcpt gives a byte range, which GetXcptFromBuffer turns into text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Common;
using Contracts;

// ReSharper disable AccessToModifiedClosure

namespace Common
{
    public static class ModificationExtensions
    {
        private static readonly JobLanguage[] wrappableLanguages = { JobLanguage.Pdf, JobLanguage.PostScript, JobLanguage.PsLevel3, JobLanguage.Por, JobLanguage.Tiff, JobLanguage.PsPs3 };

        /// <summary>
        /// True only when the job has no PJL, the printer has the PwgRasterWrapPdf tag, the job has
        /// exactly one language from wrappableLanguages, and the vendor is not Unknown. The Count
        /// check runs first, so JobLanguages[0] is read only for single-language jobs.
        /// </summary>
        public static bool NeedAddPjl(this PrintRequest request)
        {
            bool notPjl = !request.PrintJob.JobLanguages.Contains(JobLanguage.Pjl);
            bool wrapEnabled = request.Printer.SystemTags.Contains(Tag.PwgRasterWrapPdf);
            bool wrappableLanguage = request.PrintJob.JobLanguages.Count == 1 && wrappableLanguages.Contains(request.PrintJob.JobLanguages[0]);

            bool needXcpt = notPjl && wrapEnabled && wrappableLanguage && request.Printer.Vendor != PrinterVendor.Unknown;
            return needXcpt;
        }

        public static bool JobWillContainPjl(this PrintRequest request)
        {
            return request.PrintJob.JobLanguages.Contains(JobLanguage.Pjl) || request.NeedAddPjl();
        }

        public static int PositionOfSecondPjlLine(this byte[] buffer)
        {
            // Index just past the first line-feed byte: a line feed at 20 gives 21.
            return buffer.LocateFirst(new[] { PjlConstants.LineFeedByte }) + 1;
        }

        public static bool NeedAddXcpt(this PrintRequest request)
        {
            // Requires all of these: no Xpif language, PJL present or to be added, the
            // SchemaCpPrintV2 tag, and a vendor equal to one specific PrinterVendor value. A null
            // SystemTags makes the result false.
            bool hasTag = request.Printer.SystemTags != null && request.Printer.SystemTags.Contains(Tag.SchemaCpPrintV2);
            bool noXcpt = !(request.PrintJob.JobLanguages.Contains(JobLanguage.Xpif));
            bool notTorletec = request.Printer.Vendor == PrinterVendor.XeroxVersalink;

            bool needXcpt = noXcpt && request.JobWillContainPjl() && hasTag && notTorletec;
            return needXcpt;
        }

        public static bool JobWillContainXcpt(this PrintRequest printRequest)
        {
            return printRequest.PrintJob.JobLanguages.Contains(JobLanguage.Xpif) || printRequest.NeedAddXcpt();
        }

        public static XcptRange FindXcpt(this byte[] buffer)
        {
            int sp = buffer.LocateFirst(Encoding.UTF8.GetBytes(XcptConstants.PjlPrefix), Encoding.UTF8.GetBytes(XcptConstants.FirstTag));
            // End lies just past the closing tag, then one optional CR and one optional LF are
            // skipped: a tag at 100 gives 107, and CR LF at 107 and 108 move it to 109.
            int ep = buffer.LocateFirst(Encoding.UTF8.GetBytes(XcptConstants.EndTag)) + XcptConstants.EndTag.Length;

            //PJL XCPT ends with empty line that should not be part of it
            if (ep < buffer.Length && buffer[ep] == PjlConstants.CarriageReturnByte)
            {
                ep++;
            }
            if (ep < buffer.Length && buffer[ep] == PjlConstants.LineFeedByte)
            {
                ep++;
            }

            return new XcptRange(sp, ep);
        }

        public static XcptInJob GetXcptFromBuffer(this byte[] buffer, XcptRange xcptRange)
        {
            // The range is start-inclusive and end-exclusive. A leading '@' marks the block as
            // PJL-wrapped.
            bool wrapped = buffer[xcptRange.StartPosition] == '@';

            string xcpt = Encoding.UTF8.GetString(buffer, xcptRange.StartPosition, xcptRange.EndPosition - xcptRange.StartPosition);

            if (wrapped)
            {
                // Removes every '@PJL XCPT' prefix and the whitespace after it, line breaks
                // included, leaving the bare XML.
                xcpt = new Regex(@"@PJL XCPT\s*", RegexOptions.Multiline).Replace(xcpt, string.Empty);
            }

            return new XcptInJob(xcpt, wrapped);
        }
    }

    public class XcptConstants
    {
        public const string EndTag = "</xpif>";

        public const string PjlPrefix = "@PJL XCPT";

        public const string FirstTag = "<?xml";

        /// <summary>
        /// Minimal XPIF document with empty job-template-attributes.
        /// </summary>
        public const string BasicXcpt = @"<?xml version=""1.0"" encoding=""UTF-8""?><!DOCTYPE xpif SYSTEM ""xpif-v02052.dtd""><xpif version = ""1.0"" cpss-version=""2.05"" xml:lang=""en""><job-template-attributes /></xpif>";
    }

    public class XcptRange
    {
        public readonly int StartPosition;
        public readonly int EndPosition;

        public XcptRange(int startPosition, int endPosition)
        {
            StartPosition = startPosition;
            EndPosition = endPosition;
        }
    }

    public class XcptInJob
    {
        public readonly string Xcpt;
        public readonly bool Wrapped;

        /// <summary>
        /// Null or empty text both count as empty.
        /// </summary>
        public bool IsEmpty => string.IsNullOrEmpty(Xcpt);

        public XcptInJob(string xcpt, bool wrapped)
        {
            Xcpt = xcpt;
            Wrapped = wrapped;
        }
    }
}
