/*
 * Writes user and job identification into this vendor's PJL header. When black-and-white output is
 * forced, it also sets the color model to black.
 */
using System.Collections.Generic;
using Contracts;

namespace JobModifier
{
    internal class LexmarkPjlModifications : IHeaderModificationGroup
    {
        public const int JobTitleMaxlength = 50;
        public List<HeaderModification> Modifications { get; }

        public string InsertionLinePrefix => "@PJL ENTER";

        public LexmarkPjlModifications(PrintRequest printRequest)
        {
            Modifications = new List<HeaderModification>();

            string username = printRequest.User.UserName;

            // Rewrites the whole LJOBINFO line, anchored at line start, so it carries the user
            // name as USERID plus a fixed HOSTID value.
            Modifications.Replace(
                @"^@PJL\s+LJOBINFO\s+USERID",
                @"@PJL LJOBINFO USERID = """ + username + @""" HOSTID = ""SafeQ""",
                addWhenNotFoundBeforeInsertionLine: true);

            Modifications.ReplaceQuotedValue(variableName: "USERID", username);
            Modifications.ReplaceQuotedValue(variableName: "USERNAME", username);
            // JOBNAME receives the job ID, not the title.
            Modifications.ReplaceQuotedValue(variableName: "JOBNAME", printRequest.PrintJob.JobId.ToString());

            if (printRequest.PrintJob.FinishingOptions.ForceBw)
            {
                // Written only when ForceBw is set; otherwise this group leaves any LCOLORMODEL
                // line alone.
                Modifications.ReplaceValue(variableName: "LCOLORMODEL", "BLACK", addWhenNotFoundBeforeInsertionLine: true);
            }
        }
    }
}
