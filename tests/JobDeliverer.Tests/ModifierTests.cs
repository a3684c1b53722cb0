/*
 * Runs print jobs through Delivery.Modify and compares the rewritten bytes with exact expected
 * text. Each test builds a PrintRequest with Delivery.Request (vendor, user, finishing options,
 * tags or a 3D flag) and a Job with Delivery.Job (the content plus the languages it is declared to
 * contain). It then calls Modified, which also checks by Name which modifier took the job. The
 * cases cover per-vendor PJL and PostScript header edits, forced colour, duplex and copies across
 * small reads, PJL line replacement, and XCPT tickets that are inserted or rewritten, as well as
 * wrapping bare PostScript in PJL, PDF handling and 3D passthrough. In the expected texts the
 * request's title appears as Report and its job id as 42.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Contracts;
using JobModifier;
using Xunit;

namespace JobDeliverer.Tests
{
    /// <summary>
    /// The expected strings are whole outputs, not fragments, so any extra, missing or reordered
    /// header line fails the comparison.
    /// </summary>
    public class ModifierTests
    {
        /// <summary>
        /// A header that already carries JOB NAME, USERNAME, PCLOGINIDW and a TSBPrivate login
        /// inside setpagedevice. The vendor rows show which of these each vendor keeps and which it
        /// overwrites: some rows replace JOB NAME with "Report__42", others replace USERNAME with
        /// the request's user. In one row, accounting comments are expected just before the
        /// %%XRXend line.
        /// </summary>
        const string DriverHeader = "\u001b%-12345X@PJL JOB NAME=\"driver\"\n@PJL SET USERNAME=\"driveruser\"\n@PJL SET PCLOGINIDW=\"x\"\n@PJL ENTER LANGUAGE=POSTSCRIPT\n%!PS\n%%XRXend\n\t<</TSBPrivate (DSSC PRINT USERLOGIN=\"evil\") >> setpagedevice\n%%Page: 1 1\n";
        /// <summary>
        /// A PJL-wrapped PostScript job whose forty-digit title line makes the header much longer
        /// than a 16-byte read. The forcing resource is expected between the title line and
        /// %%BeginProlog, and the PJL edits just before ENTER LANGUAGE.
        /// </summary>
        const string PostScriptJob = "\u001b%-12345X@PJL JOB\n@PJL SET RESOLUTION=600\n@PJL ENTER LANGUAGE=POSTSCRIPT\n%!PS-Adobe-3.0\n%%Title: 0123456789012345678901234567890123456789\n%%BeginProlog\n%%EndProlog\nshowpage\n";

        /// <summary>
        /// nameof(JobModifier.JobModifier) is the bare string "JobModifier", the default modifier;
        /// other modifiers are named by literal strings at the call sites. The forced-options test
        /// passes a bufferSize of 16 so that reads are smaller than the header.
        /// </summary>
        static async Task<string> Modified(PrintRequest request, Job job, int bufferSize = 4096, string expectedModifier = nameof(JobModifier.JobModifier))
        {
            using (var delivery = new Delivery(bufferSize))
            {
                var result = await delivery.Modify(request, job);
                // Checking the modifier name first makes a routing error fail as a name mismatch
                // instead of as a long text diff.
                Assert.Equal(expectedModifier, result.Item1.Name);
                // The output is decoded as UTF-8 inside the using block, before the Delivery is
                // disposed.
                return Encoding.UTF8.GetString(result.Item2);
            }
        }

        /// <summary>
        /// Every row uses the same request and DriverHeader, so the rows differ only by vendor.
        /// Worked examples from the rows: one row joins title and id as "Report__42" for JOB NAME
        /// and as "42_Report" in an account line. Another writes user and id as "a$&amp;|42". A
        /// third replaces the driver's TSBPrivate line, leading tab included, with an XXTSBPrivate
        /// line carrying the request's user. Some rows repeat a BINDING line, and since the
        /// comparison is exact, the count matters.
        /// </summary>
        [Theory]
        [InlineData(PrinterVendor.KonicaMinolta, "\u001b%-12345X@PJL JOB NAME=\"driver\"\n@PJL SET USERNAME=\"driveruser\"\n@PJL SET PCLOGINIDW=\"x\"\n@PJL SET JOBNAME=\"Report\"\n@PJL SET STRINGCODESET=UTF8\n@PJL SET KMCOETYPE=0\n@PJL SET KMCERTSELECTTYPE=FLEX\n@PJL SET KMCERTFLEXCONTNUM=3\n@PJL SET KMCERTFLEXCONTTYPE1=STRING\n@PJL SET KMCERTFLEXCONTID1=\"SQLOGIN\"\n@PJL SET KMCERTFLEXSTING1=\"a$&\"\n@PJL SET KMCERTFLEXCONTTYPE2=STRING\n@PJL SET KMCERTFLEXCONTID2=\"SQUNAME\"\n@PJL SET KMCERTFLEXSTING2=\"Alice A.\"\n@PJL SET KMCERTFLEXCONTID3=\"SQJOBID\"\n@PJL SET KMCERTFLEXCONTTYPE3=STRING\n@PJL SET KMCERTFLEXSTING3=\"42\"\n@PJL COMMENT SQ1\n@PJL COMMENT SQ2\n@PJL COMMENT SQ3\n@PJL SET DRIVERJOBID=\"km1\"\n@PJL SET PULLPRINTJOB=ON\n@PJL SET BINDING=LEFT\n@PJL SET PUNCH=ON\n@PJL SET PUNCHNUM=2\n@PJL SET BINDING=LEFT\n@PJL SET FINISH=LEFT1POINT\n@PJL SET BINDING=LEFT\n@PJL SET FOLDING=CENTERFOLDIN\n@PJL ENTER LANGUAGE=POSTSCRIPT\n%!PS\n%%XRXend\n\t<</TSBPrivate (DSSC PRINT USERLOGIN=\"evil\") >> setpagedevice\n%%Page: 1 1\n")]
        [InlineData(PrinterVendor.Xerox, "\u001b%-12345X@PJL JOB NAME=\"driver\"\n@PJL SET USERNAME=\"driveruser\"\n@PJL SET PCLOGINIDW=\"x\"\n@PJL COMMENT XRXbegin\n@PJL COMMENT JOB NAME=\"Report\";\n@PJL COMMENT OID_ATT_JOB_NAME \"Report\";\n@PJL COMMENT OID_ATT_ACCOUNTING_INFORMATION_AVP \"XRX_USERID,a$&\";\n@PJL COMMENT OID_ATT_ACCOUNTING_INFORMATION_AVP \"XRX_ACCTID,42\";\n@PJL COMMENT OID_ATT_ACCOUNTING_INFORMATION \"a$&|42\";\n@PJL COMMENT XRXend\n@PJL XJAUSERNAME=\"a$&\"\n@PJL XJAFILENAME=\"Report\"\n@PJL XCLIENTJOBID=\"42\"\n@PJL ENTER LANGUAGE=POSTSCRIPT\n%!PS\n%%OID_ATT_ACCOUNTING_INFORMATION_AVP \"XRX_USERID,a$&\"\n%%OID_ATT_ACCOUNTING_INFORMATION_AVP \"XRX_ACCTID,42\"\n%%OID_ATT_ACCOUNTING_INFORMATION \"a$&|42\"\n%%XRXend\n\t<</TSBPrivate (DSSC PRINT USERLOGIN=\"evil\") >> setpagedevice\n%%Page: 1 1\n")]
        [InlineData(PrinterVendor.FujiXerox, "\u001b%-12345X@PJL JOB NAME=\"driver\"\n@PJL SET USERNAME=\"driveruser\"\n@PJL SET PCLOGINIDW=\"x\"\n@PJL SET JOBNAME=\"Report\"\n@PJL SET JOBATTR=\"@ACNA=Report\"\n@PJL SET JOBATTR=\"@JOAU=a$&\"\n@PJL SET JOBATTR=\"@DAID=42\"\n@PJL COMMENT DNAME=\"Report\"\n@PJL ENTER LANGUAGE=POSTSCRIPT\n%!PS\n%%XRXend\n\t<</TSBPrivate (DSSC PRINT USERLOGIN=\"evil\") >> setpagedevice\n%%Page: 1 1\n")]
        [InlineData(PrinterVendor.Toshiba, "\u001b%-12345X@PJL JOB NAME=\"Report__42\"\n@PJL SET USERNAME=\"driveruser\"\n@PJL SET PCLOGINIDW=\"x\"\n@PJL COMMENT DSSC PRINT USERLOGIN=a$&\n@PJL COMMENT DSSC PRINT NICKNAME=\"a$&\"\n@PJL COMMENT DSSC PRINT PRINTMODE=NORMAL\n@PJL COMMENT DSSC PRINT CERTIFIED=1\n@PJL COMMENT ACCOUNTNAME=\"a$&\" ACCOUNTTYPE=\"LDAP\"\n@PJL OKIAUXJOBINFO DATA=\"UserName=a$&\"\n@PJL OKIJOBACCOUNTJOB JOBACCOUNTID=42 USERID=\"a$&\" JOBNAME=\"42_Report\"\n@PJL COMMENT OKIACCESSCONTROL\n@PJL ENTER LANGUAGE=POSTSCRIPT\n%!PS\n%%XRXend\n<</XXTSBPrivate (DSSC PRINT USERLOGIN=\"a$&\") >> setpagedevice\n%%Page: 1 1\n")]
        [InlineData(PrinterVendor.Sharp, "\u001b%-12345X@PJL JOB NAME=\"Report__42\"\n@PJL SET USERNAME=\"Alice A.\"\n@PJL SET PCLOGINIDW=\"a$&\"\n@PJL SET USERNAMEW=\"Alice A.\"\n@PJL SET PCLOGINID=\"a$&\"\n@PJL SET PCNAME=\"SafeQ\"\n@PJL SET PCNAMEW=\"SafeQ\"\n@PJL SET JOBNAMEW=\"Report__42\"\n@PJL SET JOBNAME=\"Report__42\"\n@PJL SET ASTYPE=PL\n@PJL SET ACCOUNTLOGIN=\"a$&\"\n@PJL SET ACCOUNTLOGINW=\"a$&\"\n@PJL SET BINDING=LEFTEDGE\n@PJL SET JOBSTAPLE=STAPLELEFT\n@PJL SET STAPLEOPTION=ONE\n@PJL SET FINISH=STAPLE\n@PJL SET JOBOFFSET=OFF\n@PJL SET PUNCH=ON\n@PJL SET PUNCH-NUMBER=TWO\n@PJL SET BINDING=LEFTEDGE\n@PJL SET FOLD=\"#1%1\"\n@PJL SET JOBBUNDLE=OFF\n@PJL ENTER LANGUAGE=POSTSCRIPT\n%!PS\n%%XRXend\n\t<</TSBPrivate (DSSC PRINT USERLOGIN=\"evil\") >> setpagedevice\n%%Page: 1 1\n")]
        [InlineData(PrinterVendor.Ricoh, "\u001b%-12345X@PJL JOB NAME=\"driver\"\n@PJL SET USERNAME=\"driveruser\"\n@PJL SET PCLOGINIDW=\"x\"\n@PJL SET USERCODE=\"R42\"\n@PJL SET STAPLE=LEFTTOP\n@PJL SET PUNCH=LEFTPORT\n@PJL SET PUNCHHOLE=JP2\n@PJL SET FOLDOPENSIDE=TOP\n@PJL SET FOLD=TWO\n@PJL SET FOLD=OUTSIDE2\n@PJL SET BINDING=LEFT\n@PJL ENTER LANGUAGE=POSTSCRIPT\n%!PS\n%%XRXend\n\t<</TSBPrivate (DSSC PRINT USERLOGIN=\"evil\") >> setpagedevice\n%%Page: 1 1\n")]
        [InlineData(PrinterVendor.Samsung, "\u001b%-12345X@PJL JOB NAME=\"driver\"\n@PJL SET USERNAME=\"a$&\"\n@PJL SET PCLOGINIDW=\"x\"\n@PJL SET HOLD=OFF\n@PJL SET JOBNAME=\"Report__42\"\n@PJL SET COMMENT DOCNAME=\"Report\"\n@PJL SET COMMENT USERNAME=\"a$&\"\n@PJL SET COMMENT \"Username: a$&\"\n@PJL ENTER LANGUAGE=POSTSCRIPT\n%!PS\n%%XRXend\n\t<</TSBPrivate (DSSC PRINT USERLOGIN=\"evil\") >> setpagedevice\n%%Page: 1 1\n")]
        [InlineData(PrinterVendor.Lexmark, "\u001b%-12345X@PJL JOB NAME=\"driver\"\n@PJL SET USERNAME=\"a$&\"\n@PJL SET PCLOGINIDW=\"x\"\n@PJL LJOBINFO USERID = \"a$&\" HOSTID = \"SafeQ\"\n@PJL SET USERID=\"a$&\"\n@PJL SET JOBNAME=\"42\"\n@PJL ENTER LANGUAGE=POSTSCRIPT\n%!PS\n%%XRXend\n\t<</TSBPrivate (DSSC PRINT USERLOGIN=\"evil\") >> setpagedevice\n%%Page: 1 1\n")]
        [InlineData(PrinterVendor.HP, "\u001b%-12345X@PJL JOB NAME=\"driver\"\n@PJL SET USERNAME=\"a$&\"\n@PJL SET PCLOGINIDW=\"x\"\n@PJL SET JOBNAME=\"42\"\n@PJL SET JOBATTR=\"JobAcct1=a$&\"\n@PJL ENTER LANGUAGE=POSTSCRIPT\n%!PS\n%%XRXend\n\t<</TSBPrivate (DSSC PRINT USERLOGIN=\"evil\") >> setpagedevice\n%%Page: 1 1\n")]
        [InlineData(PrinterVendor.Epson, "\u001b%-12345X@PJL JOB NAME=\"Report\"\n@PJL SET USERNAME=\"driveruser\"\n@PJL SET PCLOGINIDW=\"x\"\n@PJL SET JOBATTR=\"JobAcct1=a$&\"\n@PJL ENTER LANGUAGE=POSTSCRIPT\n%!PS\n%%XRXend\n\t<</TSBPrivate (DSSC PRINT USERLOGIN=\"evil\") >> setpagedevice\n%%Page: 1 1\n")]
        public async Task VendorHeaderEditsAreWrittenAsEachVendorExpects(PrinterVendor vendor, string expected)
        {
            // A "$" in the user name stays as it is; names that only start alike are not mixed up.
            var request = Delivery.Request(vendor, user: "a$&",
                options: new FinishingOptions(stapling: Stapling.TopLeftOneStaple, punching: Punching.LeftTwoHoles, folding: Folding.InHalf, binding: Binding.Left),
                vendorSpecifics: new VendorSpecifics("km1", "R42"));
            // The job is declared as PJL plus PostScript, and every row expects the default
            // modifier.
            Assert.Equal(expected, await Modified(request, Delivery.Job(DriverHeader, JobLanguage.Pjl, JobLanguage.PostScript)));
        }

        [Fact]
        public async Task ForcedMonoCopiesAndDuplexAreSetAcrossReadsSmallerThanTheHeader()
        {
            // With an unknown vendor no vendor edits apply, so the output shows only the forced
            // options. Duplex becomes DUPLEX=ON with BINDING=LONGEDGE, forceBw becomes three
            // colour lines (PLANESINUSE, RENDERMODE, COLORMODE), and three copies become both
            // COPIES=3 and QTY=3, all placed just before ENTER LANGUAGE.
            var request = Delivery.Request(PrinterVendor.Unknown, options: new FinishingOptions(forceBw: true, side: SideFinishingOption.Duplex, copiesCount: 3));
            // The inserted PostScript resource sets the forcing flags and applies them once
            // through setpagedevice. It then redefines setpagedevice so that, while a flag is on,
            // later calls from the job lose their ProcessColorModel, Duplex or Collate keys, and
            // the saved original runs only if at least one key remains. The job is expected to go
            // through PclXpsJobModifier here rather than the default.
            Assert.Equal("\u001b%-12345X@PJL JOB\n@PJL SET RESOLUTION=600\n@PJL SET DUPLEX=ON\n@PJL SET BINDING=LONGEDGE\n@PJL SET PLANESINUSE=1\n@PJL SET RENDERMODE=GRAYSCALE\n@PJL SET COLORMODE=BW\n@PJL SET COPIES=3\n@PJL SET QTY=3\n@PJL ENTER LANGUAGE=POSTSCRIPT\n%!PS-Adobe-3.0\n%%Title: 0123456789012345678901234567890123456789\n\n%%BeginResource: Forcing options \n/NNForceDuplex true def \n/NNForceSimplex false def \n/NNForceGray true def \n/NNForceCollate true def \n   NNForceCollate { <</Collate true>> setpagedevice } if\n   NNForceGray { <</ProcessColorModel /DeviceGray>> setpagedevice } if\n   NNForceSimplex { <</Duplex false>> setpagedevice } if\n   NNForceDuplex { <</Duplex true>> setpagedevice } if\n                /NoahDict 5 dict def \n    NoahDict /setpagedevice /setpagedevice load put \n   /setpagedevice { \n       /tempDict exch def \n       NNForceGray tempDict /ProcessColorModel known and { tempDict /ProcessColorModel undef } if \n       NNForceSimplex tempDict /Duplex known and { tempDict /Duplex undef } if\n       NNForceDuplex tempDict /Duplex known and { tempDict /Duplex undef } if\n       NNForceCollate tempDict /Collate known and { tempDict /Collate undef } if\n       tempDict length 1 ge { NoahDict begin tempDict setpagedevice end} if\n   } bind def\n   %%EndResource\n\n%%BeginProlog\n%%EndProlog\nshowpage\n",
                await Modified(request, Delivery.Job(PostScriptJob, JobLanguage.Pjl, JobLanguage.PostScript), 16, "PclXpsJobModifier"));
        }

        [Fact]
        public async Task FoundPjlLinesAreReplacedAndMissingOnesAdded()
        {
            // The first entry's search text matches an existing line, which is replaced by the
            // whole second string. The second entry finds no ECONOMODE line, so its line is added
            // after the existing PJL lines and before ENTER LANGUAGE.
            var request = Delivery.Request(PrinterVendor.Unknown, options: new FinishingOptions(pjlReplace: new List<PjlReplace>
            {
                new PjlReplace("SET RESOLUTION=600", "@PJL SET RESOLUTION=1200"),
                new PjlReplace("SET ECONOMODE", "@PJL SET ECONOMODE=ON")
            }));
            Assert.Equal("\u001b%-12345X@PJL JOB\n@PJL SET RESOLUTION=1200\n@PJL SET ECONOMODE=ON\n@PJL ENTER LANGUAGE=POSTSCRIPT\n%!PS-Adobe-3.0\n%%Title: 0123456789012345678901234567890123456789\n%%BeginProlog\n%%EndProlog\nshowpage\n",
                await Modified(request, Delivery.Job(PostScriptJob, JobLanguage.Pjl, JobLanguage.PostScript)));
        }
        [Fact]
        public async Task XcptTicketIsAddedAfterTheFirstPjlLineOrRewritten()
        {
            // This request gets a full ticket inserted straight after "@PJL JOB": XML declaration,
            // DOCTYPE and cpss-version, one XML line per "@PJL XCPT". The ticket carries the user,
            // account id 42, two copies and the stapling as a finishings enum.
            var added = Delivery.Request(PrinterVendor.XeroxVersalink, options: new FinishingOptions(copiesCount: 2, stapling: Stapling.TopLeftOneStaple), tags: new[] { Tag.SchemaCpPrintV2 });
            Assert.Equal("\u001b%-12345X@PJL JOB\n@PJL XCPT <?xml version=\"1.0\" encoding=\"utf-8\"?>\n@PJL XCPT <!DOCTYPE xpif SYSTEM \"xpif-v02052.dtd\">\n@PJL XCPT <xpif version=\"1.0\" cpss-version=\"2.05\" xml:lang=\"en\">\n@PJL XCPT <job-template-attributes>\n@PJL XCPT <job-accounting-user-id syntax=\"name\" xml:space=\"preserve\">alice</job-accounting-user-id>\n@PJL XCPT <job-account-id syntax=\"name\" xml:space=\"preserve\">42</job-account-id>\n@PJL XCPT <job-originating-user-name syntax=\"name\" xml:space=\"preserve\">alice</job-originating-user-name>\n@PJL XCPT <copies syntax=\"integer\">2</copies>\n@PJL XCPT <finishings syntax=\"1setOf\"><value syntax=\"enum\">20</value></finishings>\n@PJL XCPT </job-template-attributes>\n@PJL XCPT </xpif>\n@PJL ENTER LANGUAGE=PCLXL\n) HP-PCL XL;\n",
                await Modified(added, Delivery.Job("\u001b%-12345X@PJL JOB\n@PJL ENTER LANGUAGE=PCLXL\n) HP-PCL XL;\n", JobLanguage.Pjl, JobLanguage.PclXl), 4096, "PclXpsJobModifier"));

            // This job already has a two-line ticket, which is expected rebuilt with one element
            // per line. The declaration's encoding is lower-cased, the existing copies element
            // stays first, the accounting entries and sides are appended, and no DOCTYPE is added
            // for an unknown vendor with no tag.
            var rewritten = Delivery.Request(PrinterVendor.Unknown, options: new FinishingOptions(side: SideFinishingOption.DuplexShortEdge));
            var ticket = "\u001b%-12345X@PJL JOB\n@PJL XCPT <?xml version=\"1.0\" encoding=\"UTF-8\"?>\n@PJL XCPT <xpif version=\"1.0\"><job-template-attributes><copies syntax=\"integer\">1</copies></job-template-attributes></xpif>\n@PJL ENTER LANGUAGE=PCLXL\n) HP-PCL XL;\n";
            // Short-edge duplex shows up twice: in the ticket as two-sided-short-edge, and as the
            // PJL pair DUPLEX=ON and BINDING=SHORTEDGE after the ticket.
            Assert.Equal("\u001b%-12345X@PJL JOB\n@PJL XCPT <?xml version=\"1.0\" encoding=\"utf-8\"?>\n@PJL XCPT <xpif version=\"1.0\">\n@PJL XCPT <job-template-attributes>\n@PJL XCPT <copies syntax=\"integer\">1</copies>\n@PJL XCPT <job-accounting-user-id syntax=\"name\" xml:space=\"preserve\">alice</job-accounting-user-id>\n@PJL XCPT <job-account-id syntax=\"name\" xml:space=\"preserve\">42</job-account-id>\n@PJL XCPT <job-originating-user-name syntax=\"name\" xml:space=\"preserve\">alice</job-originating-user-name>\n@PJL XCPT <sides>two-sided-short-edge</sides>\n@PJL XCPT </job-template-attributes>\n@PJL XCPT </xpif>\n@PJL SET DUPLEX=ON\n@PJL SET BINDING=SHORTEDGE\n@PJL ENTER LANGUAGE=PCLXL\n) HP-PCL XL;\n",
                await Modified(rewritten, Delivery.Job(ticket, JobLanguage.Pjl, JobLanguage.Xpif, JobLanguage.PclXl), 4096, "PclXpsJobModifier"));
        }

        [Fact]
        public async Task PostScriptJobIsWrappedInPjlWithTheVendorEdits()
        {
            // A job declared only as PostScript gets a PJL frame. The exit sequence and "@PJL JOB"
            // come first, then the vendor comments and ENTER LANGUAGE, and after the body an EOJ
            // line and a final exit sequence. The PostScript accounting comments are expected just
            // before the job's %%XRXend line.
            var request = Delivery.Request(PrinterVendor.Xerox, tags: new[] { Tag.PwgRasterWrapPdf });
            Assert.Equal("\u001b%-12345X@PJL JOB\n@PJL COMMENT XRXbegin\n@PJL COMMENT JOB NAME=\"Report\";\n@PJL COMMENT OID_ATT_JOB_NAME \"Report\";\n@PJL COMMENT OID_ATT_ACCOUNTING_INFORMATION_AVP \"XRX_USERID,alice\";\n@PJL COMMENT OID_ATT_ACCOUNTING_INFORMATION_AVP \"XRX_ACCTID,42\";\n@PJL COMMENT OID_ATT_ACCOUNTING_INFORMATION \"alice|42\";\n@PJL COMMENT XRXend\n@PJL XJAUSERNAME=\"alice\"\n@PJL XJAFILENAME=\"Report\"\n@PJL XCLIENTJOBID=\"42\"\n@PJL ENTER LANGUAGE=POSTSCRIPT\n%!PS-Adobe-3.0\n%%OID_ATT_ACCOUNTING_INFORMATION_AVP \"XRX_USERID,alice\"\n%%OID_ATT_ACCOUNTING_INFORMATION_AVP \"XRX_ACCTID,42\"\n%%OID_ATT_ACCOUNTING_INFORMATION \"alice|42\"\n%%XRXend\nshowpage\n\u001b%-12345X@PJL EOJ\n\u001b%-12345X",
                await Modified(request, Delivery.Job("%!PS-Adobe-3.0\n%%XRXend\nshowpage\n", JobLanguage.PostScript)));
        }

        [Fact]
        public async Task PdfPageRangeIsRefusedBehindTheLicenceAndAWholePdfPassesThrough()
        {
            // ThrowsAnyAsync passes for any exception derived from Exception, so this fixes only
            // that a page range on a PDF fails, not how it fails.
            using (var delivery = new Delivery())
                await Assert.ThrowsAnyAsync<Exception>(() => delivery.Modify(
                    Delivery.Request(PrinterVendor.Unknown, options: new FinishingOptions(pageRange: new PageRange(2, 3))), Delivery.Job("%PDF-1.4\n", JobLanguage.Pdf)));
            // Without a page range the PDF bytes come back unchanged through PdfJobModifier.
            Assert.Equal("%PDF-1.4\n%%EOF\n", await Modified(Delivery.Request(PrinterVendor.Unknown), Delivery.Job("%PDF-1.4\n%%EOF\n", JobLanguage.Pdf), 4096, "PdfJobModifier"));
        }

        [Fact]
        public async Task Job3DPassesThroughUnchanged()
        {
            // A 3D request whose job declares no language is routed to JobModifier3D and comes
            // back as it was.
            Assert.Equal("solid cube\nendsolid\n", await Modified(Delivery.Request(PrinterVendor.Unknown, is3D: true), Delivery.Job("solid cube\nendsolid\n"), 4096, "JobModifier3D"));
        }
    }
}
