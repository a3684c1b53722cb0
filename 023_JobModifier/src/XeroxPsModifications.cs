/*
 * Writes accounting comment lines into this vendor's PostScript header, using the %%XRXend prefix
 * as the insertion line. One line carries the user ID, one the account ID set to the job ID, and
 * one combines both.
 */
using System.Collections.Generic;
using Contracts;

namespace JobModifier
{
    public class XeroxPsModifications : IHeaderModificationGroup
    {
        public List<HeaderModification> Modifications { get; }

        public string InsertionLinePrefix => "%%XRXend";

        public XeroxPsModifications(PrintRequest printRequest)
        {
            Modifications = new List<HeaderModification>();
            Modifications.Replace(
                @"^%%OID_ATT_ACCOUNTING_INFORMATION_AVP ""XRX_USERID,",
                $@"%%OID_ATT_ACCOUNTING_INFORMATION_AVP ""XRX_USERID,{printRequest.User.UserName}""",
                addWhenNotFoundBeforeInsertionLine: true);
            Modifications.Replace(
                @"^%%OID_ATT_ACCOUNTING_INFORMATION_AVP ""XRX_ACCTID,",
                $@"%%OID_ATT_ACCOUNTING_INFORMATION_AVP ""XRX_ACCTID,{printRequest.PrintJob.JobId}""",
                addWhenNotFoundBeforeInsertionLine: true);
            // This pattern needs a space and a quote right after INFORMATION, so it does not match
            // the _AVP lines above. For user user1 and job 42 the line becomes
            // %%OID_ATT_ACCOUNTING_INFORMATION "user1|42".
            Modifications.Replace(
                @"^%%OID_ATT_ACCOUNTING_INFORMATION """,
                $@"%%OID_ATT_ACCOUNTING_INFORMATION ""{printRequest.User.UserName}|{printRequest.PrintJob.JobId}""",
                addWhenNotFoundBeforeInsertionLine: true);
        }
    }
}
