/*
 * Tests the shared spooler helpers: running an external program and capturing its output, a
 * trigger file that fires a callback once, the rules for adding PJL and XCPT to a print request,
 * finding an XCPT block in job bytes, and copying a stream up to an end marker. Request builds a
 * PrintRequest from a job carrying the given languages and a printer with the given vendor and
 * tags, so each rule assertion varies only those three inputs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Contracts;
using SpoolerInterface;
using Xunit;

namespace Common.Tests
{
    public class CommonTests
    {
        static PrintRequest Request(PrinterVendor vendor, Tag[] tags, params JobLanguage[] languages)
        {
            var job = new PrintJob(7, Guid.NewGuid(), "title", Guid.NewGuid(), new FinishingOptions());
            job.Apply(new JobInfo { JobLanguages = new List<JobLanguage>(languages), Properties = PrintJobProperties.WithDefaults(new List<JobLanguage>(languages)) });
            var printer = new Printer("printer", 9100, vendor, DeliveryMethod.Raw, "p", "here", false, "utf-8", "queue", tags);
            return new PrintRequest("r1", job, null, printer);
        }

        [Fact]
        public async Task ExternalProcessCapturesTheOutputOfTheProgram()
        {
            // /bin/cat echoes the bytes the input callback writes, and the captured output is
            // expected to end with a newline even though none was written.
            var result = await ExternalProcess.Run("/bin/cat", "", async input => { input.Write(Encoding.ASCII.GetBytes("hello")); await Task.Yield(); }).Executing;
            Assert.True(result.IsSuccess);
            Assert.Equal("hello" + Environment.NewLine, result.StandardOutput);

            // /bin/false exits with a non-zero code, which must be reported as a failure.
            Assert.False((await ExternalProcess.Run("/bin/false").Executing).IsSuccess);
        }

        [Fact]
        public void TriggerFileFiresOnceAndIsDeleted()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            var fired = new ManualResetEventSlim();
            using (var trigger = new FileTrigger())
            {
                // The handler is registered before the file is created, and the wait below gives
                // it up to 10 seconds to fire.
                trigger.Initialize(_ => fired.Set(), folder, FileTriggerId.Update);
                FileTrigger.CreateTriggerFile(folder, FileTriggerId.Update);
                Assert.True(fired.Wait(TimeSpan.FromSeconds(10)));
            }
            // update.txt is the file expected for the Update id, and it must be gone once the
            // trigger has fired and been disposed.
            Assert.False(File.Exists(Path.Combine(folder, "update.txt")));
        }

        [Fact]
        public void PjlAndXcptAreAddedOnlyWhereTheRulesSay()
        {
            var wrapTags = new[] { Tag.PwgRasterWrapPdf, Tag.SchemaCpPrintV2 };
            // With both wrap tags and PDF as the only language, this vendor needs PJL and XCPT
            // added, while an unknown vendor with the same tags needs no PJL.
            Assert.True(Request(PrinterVendor.XeroxVersalink, wrapTags, JobLanguage.Pdf).NeedAddPjl());
            Assert.True(Request(PrinterVendor.XeroxVersalink, wrapTags, JobLanguage.Pdf).NeedAddXcpt());
            Assert.False(Request(PrinterVendor.Unknown, wrapTags, JobLanguage.Pdf).NeedAddPjl());
            Assert.False(Request(PrinterVendor.Xerox, wrapTags, JobLanguage.Pjl, JobLanguage.PostScript).NeedAddXcpt());
            // A job that already lists PJL needs none added, yet it still counts as containing
            // PJL.
            Assert.False(Request(PrinterVendor.XeroxVersalink, wrapTags, JobLanguage.Pjl, JobLanguage.Pdf).NeedAddPjl());
            Assert.True(Request(PrinterVendor.XeroxVersalink, wrapTags, JobLanguage.Pjl, JobLanguage.Pdf).JobWillContainPjl());
            // Xpif among the job languages is enough for the job to contain XCPT, with an unknown
            // vendor and no tags.
            Assert.True(Request(PrinterVendor.Unknown, new Tag[0], JobLanguage.Xpif).JobWillContainXcpt());
        }

        [Fact]
        public void XcptIsFoundInJobBytesAndUnwrapped()
        {
            var job = Encoding.UTF8.GetBytes("@PJL JOB\r\n@PJL XCPT <?xml version=\"1.0\"?>\r\n@PJL XCPT <xpif></xpif>\r\n@PJL ENTER LANGUAGE=PDF\r\n");
            var range = job.FindXcpt();
            // EndPosition points just past the last wrapped XCPT line, at the ENTER LANGUAGE
            // command.
            Assert.Equal("@PJL ENTER", Encoding.UTF8.GetString(job, range.EndPosition, 10));
            var xcpt = job.GetXcptFromBuffer(range);
            Assert.True(xcpt.Wrapped);
            // Unwrapping drops the @PJL XCPT prefixes, and the CRLFs are removed before comparing.
            Assert.Equal("<?xml version=\"1.0\"?><xpif></xpif>", xcpt.Xcpt.Replace("\r\n", ""));

            var bare = Encoding.UTF8.GetBytes("%!PS\n<?xml version=\"1.0\"?><xpif></xpif>\n%%EOF");
            var bareXcpt = bare.GetXcptFromBuffer(bare.FindXcpt());
            Assert.False(bareXcpt.Wrapped);
            // An unwrapped block keeps the newline that follows its closing tag.
            Assert.Equal("<?xml version=\"1.0\"?><xpif></xpif>\n", bareXcpt.Xcpt);

            // A buffer that ends right after the closing tag.
            var ending = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><xpif></xpif>");
            // EndPosition may equal the buffer length, so it is an exclusive end.
            Assert.Equal(ending.Length, ending.FindXcpt().EndPosition);
        }

        [Fact]
        public async Task CopyStopsAtTheEndMarkerAndDropsIt()
        {
            var source = new MemoryStream(Encoding.ASCII.GetBytes("hello world\u0004"));
            var target = new MemoryStream();
            var copied = await source.Copy(target, 4, 11, TimeSpan.FromSeconds(5), 4);
            Assert.Equal(11, copied);
            Assert.Equal("hello world", Encoding.ASCII.GetString(target.ToArray()));
        }
    }
}
