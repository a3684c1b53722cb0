/*
 * Rewrites the PJL user name, job name and JobAcct1 attribute lines for the request, and can turn
 * DMINFO lines into comments depending on configuration.
 */
using System.Collections.Generic;
using Configuration;
using Contracts;

namespace JobModifier
{
    public class HpPjlModifications : IHeaderModificationGroup
    {
        public List<HeaderModification> Modifications { get; }

        public string InsertionLinePrefix => "@PJL ENTER";

        public HpPjlModifications(IDeliveryConfiguration deliveryConfiguration, PrintRequest request)
        {
            Modifications = new List<HeaderModification>();

            string username = request.User.UserName;
            Modifications.ReplaceQuotedValue("USERNAME", username);
            // JOBNAME receives the job ID, not the title.
            Modifications.ReplaceQuotedValue("JOBNAME", request.PrintJob.JobId.ToString());
            Modifications.ReplaceValue(@"JOBATTR=""JobAcct1", $@"{username}""");

            if (deliveryConfiguration.RemovePjlDminfoForHp)
            {
                // Replace matches to the end of the line, so everything after DMINFO is dropped
                // and only @PJL COMMENT DMINFO is left.
                Modifications.Replace(@"@PJL DMINFO", "@PJL COMMENT DMINFO");
            }
        }
    }
}
