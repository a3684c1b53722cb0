/*
 * Rewrites the PJL job name, the accounting job attributes and the DNAME comment line using the
 * request's title, user name and job ID.
 */
using System.Collections.Generic;
using Contracts;

namespace JobModifier
{
    internal class FujiXeroxPjlModifications : IHeaderModificationGroup
    {
        public List<HeaderModification> Modifications { get; }

        public string InsertionLinePrefix => "@PJL ENTER";

        public FujiXeroxPjlModifications(PrintRequest printRequest)
        {
            Modifications = new List<HeaderModification>();

            // JOBNAME holds the title cut to at most 64 bytes and the @ACNA attribute holds it cut
            // to 32 bytes. Both limits are measured in the printer's job encoding, not in
            // characters.
            Modifications.ReplaceQuotedValue(variableName: "JOBNAME", printRequest.PrintJob.GetTruncatedJobTitleToMaxByteCount(maxJobTitleByteCount: 64, encoding: printRequest.Printer.JobEncoding));
            Modifications.ReplaceValue(@"JOBATTR=""@ACNA", newValue: $@"{printRequest.PrintJob.GetTruncatedJobTitleToMaxByteCount(maxJobTitleByteCount: 32, encoding: printRequest.Printer.JobEncoding)}""");
            Modifications.ReplaceValue(@"JOBATTR=""@JOAU", $@"{printRequest.User.UserName}""");
            Modifications.ReplaceValue(@"JOBATTR=""@DAID", $@"{printRequest.PrintJob.JobId}""");
            // The DNAME comment keeps the full, untruncated title.
            Modifications.Replace(@"^@PJL\s+COMMENT\s+DNAME", $@"@PJL COMMENT DNAME=""{printRequest.PrintJob.JobTitle}""");
        }
    }
}
