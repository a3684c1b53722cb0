/*
 * Sets the PJL job name line to the request's job title, with double quotes turned into single
 * quotes, and adds a JobAcct1 job attribute that carries the user name.
 */
using System.Collections.Generic;
using Contracts;

namespace JobModifier
{
    public class EpsonPjlModifications : IHeaderModificationGroup
    {
        public List<HeaderModification> Modifications { get; }

        public string InsertionLinePrefix { get; } = "@PJL ENTER";

        public EpsonPjlModifications(PrintRequest request)
        {
            Modifications = new List<HeaderModification>();

            string username = request.User.UserName;
            string jobTitle = request.PrintJob.JobTitle?.Replace("\"", "'");

            Modifications.Replace(
                @"@PJL\s+JOB\s+NAME",
                $@"@PJL JOB NAME=""{jobTitle}""", addWhenNotFoundBeforeInsertionLine: true);

            // Produces @PJL SET JOBATTR="JobAcct1=user1"; the closing quote comes from the value,
            // not the name.
            Modifications.ReplaceValue(@"JOBATTR=""JobAcct1", $@"{username}""", addWhenNotFoundBeforeInsertionLine: true);
        }
    }
}
