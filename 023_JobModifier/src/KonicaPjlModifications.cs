/*
 * Builds PJL modifications for this vendor family from a print request. These cover the job name
 * and code set, user identification fields, a pull-print driver job ID, and binding, punching,
 * stapling and folding. The constructor appends entries to Modifications in a fixed sequence, so
 * several steps can each append a BINDING entry, and those entries appear in call order. The
 * request's Offline flag decides whether the user fields are filled or blanked.
 */
using System.Collections.Generic;
using Contracts;

namespace JobModifier
{
    class KonicaPjlModifications : IHeaderModificationGroup
    {
        public List<HeaderModification> Modifications { get; }

        public string InsertionLinePrefix => "@PJL ENTER";

        public KonicaPjlModifications(PrintRequest printRequest)
        {
            Modifications = new List<HeaderModification>();
            ApplyBasicModifications(printRequest);
            ApplyDriverJobId(printRequest);
            // Each of the four finishing steps adds nothing when its option is Unset or has no
            // case below.
            ApplyBinding(printRequest.PrintJob.FinishingOptions.Binding);
            ApplyPunching(printRequest.PrintJob.FinishingOptions.Punching);
            ApplyStapling(printRequest.PrintJob.FinishingOptions.Stapling);
            ApplyFolding(printRequest.PrintJob.FinishingOptions.Folding);
        }

        /// <summary>
        /// STRINGCODESET is always set to UTF8. The job name carries the raw title with only double
        /// quotes and control characters stripped.
        /// </summary>
        private void ApplyBasicModifications(PrintRequest printRequest)
        {
            Modifications.ReplaceQuotedValue("JOBNAME", printRequest.PrintJob.JobTitle);
            Modifications.ReplaceValue("STRINGCODESET", "UTF8");
            // Online requests get the flexible-certificate fields filled with user and job data.
            // Offline requests get the same twelve settings blanked instead.
            if (!printRequest.Offline)
            {
                ModifyKmcHeaders(printRequest);
            }
            else
            {
                RemoveKmcHeaders();
            }
            // Each of these three lines is replaced whole by a fixed comment line, so its original
            // value is not kept in the rewritten header.
            Modifications.Replace(@".*@PJL\s+SET\s+KMUSERNAME", "@PJL COMMENT SQ1");
            Modifications.Replace(@".*@PJL\s+SET\s+KMUSERKEY2", "@PJL COMMENT SQ2");
            Modifications.Replace(@".*@PJL\s+SET\s+KMCERTSERVTYPE", "@PJL COMMENT SQ3");
        }

        /// <summary>
        /// Declares three flexible string containers, each with a type, an ID and a value: SQLOGIN
        /// with the user name, SQUNAME with the display name and SQJOBID with the job ID.
        /// </summary>
        private void ModifyKmcHeaders(PrintRequest printRequest)
        {
            Modifications.ReplaceValue("KMCOETYPE", "0");
            Modifications.ReplaceValue("KMCERTSELECTTYPE", "FLEX");
            // The container count of 3 matches the three ID and value groups set below.
            Modifications.ReplaceValue("KMCERTFLEXCONTNUM", "3");
            Modifications.ReplaceValue("KMCERTFLEXCONTTYPE1", "STRING");
            Modifications.ReplaceQuotedValue("KMCERTFLEXCONTID1", "SQLOGIN");
            Modifications.ReplaceQuotedValue("KMCERTFLEXSTING1", printRequest.User.UserName);
            Modifications.ReplaceValue("KMCERTFLEXCONTTYPE2", "STRING");
            Modifications.ReplaceQuotedValue("KMCERTFLEXCONTID2", "SQUNAME");
            Modifications.ReplaceQuotedValue("KMCERTFLEXSTING2", printRequest.User.DisplayName);
            Modifications.ReplaceQuotedValue("KMCERTFLEXCONTID3", "SQJOBID");
            Modifications.ReplaceValue("KMCERTFLEXCONTTYPE3", "STRING");
            Modifications.ReplaceQuotedValue("KMCERTFLEXSTING3", printRequest.PrintJob.JobId.ToString());
        }

        /// <summary>
        /// Each Remove turns a matching SET line into an empty line and passes a false add flag. It
        /// covers the same twelve names that ModifyKmcHeaders sets.
        /// </summary>
        private void RemoveKmcHeaders()
        {
            Modifications.Remove("KMCOETYPE");
            Modifications.Remove("KMCERTSELECTTYPE");
            Modifications.Remove("KMCERTFLEXCONTNUM");
            Modifications.Remove("KMCERTFLEXCONTTYPE1");
            Modifications.Remove("KMCERTFLEXCONTID1");
            Modifications.Remove("KMCERTFLEXSTING1");
            Modifications.Remove("KMCERTFLEXCONTTYPE2");
            Modifications.Remove("KMCERTFLEXCONTID2");
            Modifications.Remove("KMCERTFLEXSTING2");
            Modifications.Remove("KMCERTFLEXCONTID3");
            Modifications.Remove("KMCERTFLEXCONTTYPE3");
            Modifications.Remove("KMCERTFLEXSTING3");
        }

        private void ApplyDriverJobId(PrintRequest printRequest)
        {
            // Needs both a VendorSpecifics object and a non-empty KmDriverJobId; otherwise neither
            // DRIVERJOBID nor PULLPRINTJOB is written.
            if (printRequest.PrintJob.VendorSpecifics != null && !string.IsNullOrEmpty(printRequest.PrintJob.VendorSpecifics.KmDriverJobId))
            {
                Modifications.ReplaceQuotedValue("DRIVERJOBID", printRequest.PrintJob.VendorSpecifics.KmDriverJobId);
                Modifications.ReplaceValue("PULLPRINTJOB", "ON");
            }
        }

        private void ApplyBinding(Binding binding)
        {
            if (binding != Binding.Unset)
            {
                // The value is the enum member's name in upper case, so a member named Left would
                // become BINDING=LEFT.
                Modifications.ReplaceValue("BINDING", binding.ToString().ToUpperInvariant());
            }
        }
        private void ApplyPunching(Punching punching)
        {
            if (punching != Punching.Unset)
            {
                Modifications.ReplaceValue("PUNCH", "ON");
                Modifications.ReplaceValue("PUNCHNUM", GetHolesNumber(punching));
                // Punching adds its own BINDING from the hole side, appended after any entry from
                // ApplyBinding. For example, TopThreeHoles yields PUNCH=ON, PUNCHNUM=3 and
                // BINDING=TOP.
                Modifications.ReplaceValue("BINDING", GetPunchingSide(punching));
            }
        }

        /// <summary>
        /// Maps each punching value to its hole count as text, 2, 3 or 4, regardless of side.
        /// </summary>
        private string GetHolesNumber(Punching punching)
        {
            string result;
            switch (punching)
            {
                case Punching.LeftTwoHoles:
                case Punching.RightTwoHoles:
                case Punching.TopTwoHoles:
                    result = "2";
                    break;
                case Punching.LeftThreeHoles:
                case Punching.RightThreeHoles:
                case Punching.TopThreeHoles:
                    result = "3";
                    break;
                case Punching.LeftFourHoles:
                case Punching.RightFourHoles:
                case Punching.TopFourHoles:
                    result = "4";
                    break;
                // Any other value gives an empty string, which ReplaceValue writes as an empty
                // value after the equals sign.
                default:
                    result = "";
                    break;
            }
            return result;
        }

        /// <summary>
        /// Maps each punching value to the edge that holes go on, regardless of hole count;
        /// unlisted values give an empty string.
        /// </summary>
        private string GetPunchingSide(Punching punching)
        {
            string result;
            switch (punching)
            {
                case Punching.TopTwoHoles:
                case Punching.TopThreeHoles:
                case Punching.TopFourHoles:
                    result = "TOP";
                    break;
                case Punching.RightTwoHoles:
                case Punching.RightThreeHoles:
                case Punching.RightFourHoles:
                    result = "RIGHT";
                    break;
                case Punching.LeftTwoHoles:
                case Punching.LeftThreeHoles:
                case Punching.LeftFourHoles:
                    result = "LEFT";
                    break;
                default:
                    result = "";
                    break;
            }
            return result;
        }
        /// <summary>
        /// Pairs a FINISH staple position with the BINDING edge it implies. For example,
        /// TopRightOneStaple yields FINISH=RIGHT1POINT and BINDING=RIGHT. Values without a case add
        /// nothing.
        /// </summary>
        private void ApplyStapling(Stapling stapling)
        {
            switch (stapling)
            {
                case Stapling.LeftTwoStaples:
                    Modifications.ReplaceValue("FINISH", "ANY2POINT");
                    Modifications.ReplaceValue("BINDING", "LEFT");
                    break;
                case Stapling.RightTwoStaples:
                    Modifications.ReplaceValue("FINISH", "ANY2POINT");
                    Modifications.ReplaceValue("BINDING", "RIGHT");
                    break;
                case Stapling.TopTwoStaples:
                    Modifications.ReplaceValue("FINISH", "ANY2POINT");
                    Modifications.ReplaceValue("BINDING", "TOP");
                    break;
                case Stapling.TopLeftOneStaple:
                    Modifications.ReplaceValue("FINISH", "LEFT1POINT");
                    Modifications.ReplaceValue("BINDING", "LEFT");
                    break;
                case Stapling.TopRightOneStaple:
                    Modifications.ReplaceValue("FINISH", "RIGHT1POINT");
                    Modifications.ReplaceValue("BINDING", "RIGHT");
                    break;
            }
        }

        /// <summary>
        /// Each handled fold type sets one FOLDING value; unlisted values add no FOLDING entry.
        /// </summary>
        private void ApplyFolding(Folding folding)
        {
            switch (folding)
            {
                case Folding.InHalf:
                    Modifications.ReplaceValue("FOLDING", "CENTERFOLDIN");
                    break;
                case Folding.Letter:
                    Modifications.ReplaceValue("FOLDING", "LETTERFOLDIN");
                    break;
                case Folding.ZShaped:
                    Modifications.ReplaceValue("FOLDING", "ZFOLD");
                    break;
                // Uses the same FOLDING value as InHalf and differs only by the extra
                // KMFOLDINGTYPE=ALLPAGE entry.
                case Folding.InHalfAllTogether:
                    Modifications.ReplaceValue("FOLDING", "CENTERFOLDIN");
                    Modifications.ReplaceValue("KMFOLDINGTYPE", "ALLPAGE");
                    break;
            }
        }
    }
}
