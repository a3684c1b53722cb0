/*
 * Builds PJL header edits that write the job title, user name and job id into job-name, accounting
 * and client-id lines, each found by a regex at the start of a header line. The constructor
 * records them all in Modifications, which is inserted before "@PJL ENTER". User names and titles
 * pass through PjlText, while the job id is written as it is.
 */
using Configuration;
using Contracts;
using System;
using System.Collections.Generic;

namespace JobModifier
{
    class XeroxPjlModifications : IHeaderModificationGroup
    {
        public List<HeaderModification> Modifications { get; }
        public string InsertionLinePrefix => "@PJL ENTER";

        public XeroxPjlModifications(PrintRequest printRequest)
        {
            Modifications = new List<HeaderModification>();
            // The begin and end marker lines are replaced by identical text.
            Modifications.Replace("^@PJL COMMENT XRXbegin", $"@PJL COMMENT XRXbegin", true);
            Modifications.Replace("^@PJL\\s+COMMENT\\s+JOB\\s+NAME", $"@PJL COMMENT JOB NAME=\"{PjlText(printRequest.PrintJob.JobTitle)}\";", true);
            Modifications.Replace("^@PJL\\s+COMMENT\\s+OID_ATT_JOB_NAME", $"@PJL COMMENT OID_ATT_JOB_NAME \"{PjlText(printRequest.PrintJob.JobTitle)}\";", true);
            Modifications.Replace("^@PJL\\s+COMMENT\\s+OID_ATT_ACCOUNTING_INFORMATION_AVP\\s+\"XRX_USERID,", $"@PJL COMMENT OID_ATT_ACCOUNTING_INFORMATION_AVP \"XRX_USERID,{PjlText(printRequest.User.UserName)}\";", true);
            Modifications.Replace("^@PJL\\s+COMMENT\\s+OID_ATT_ACCOUNTING_INFORMATION_AVP\\s+\"XRX_ACCTID,", $"@PJL COMMENT OID_ATT_ACCOUNTING_INFORMATION_AVP \"XRX_ACCTID,{printRequest.PrintJob.JobId}\";", true);
            // The value joins the cleaned user name and the job id with '|', for example
            // "name|42".
            Modifications.Replace("^@PJL\\s+COMMENT\\s+OID_ATT_ACCOUNTING_INFORMATION\\s+\"", $"@PJL COMMENT OID_ATT_ACCOUNTING_INFORMATION \"{PjlText(printRequest.User.UserName)}|{printRequest.PrintJob.JobId}\";", true);
            Modifications.Replace("^@PJL COMMENT XRXend", $"@PJL COMMENT XRXend", true);
            // These three patterns have no ^ anchor, unlike the comment patterns above.
            Modifications.Replace("@PJL\\s+XJAUSERNAME", $"@PJL XJAUSERNAME=\"{PjlText(printRequest.User.UserName)}\"", true);
            Modifications.Replace("@PJL\\s+XJAFILENAME", $"@PJL XJAFILENAME=\"{PjlText(printRequest.PrintJob.JobTitle)}\"", true);
            Modifications.Replace("@PJL\\s+XCLIENTJOBID", $"@PJL XCLIENTJOBID=\"{printRequest.PrintJob.JobId}\"", true);

        }

        /// <summary>
        /// Replaces each control character with a space and each double quote with a single quote.
        /// Null or empty input is returned unchanged.
        /// </summary>
        private static string PjlText(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            var chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (char.IsControl(chars[i])) chars[i] = ' ';
                else if (chars[i] == '"') chars[i] = '\'';
            }
            return new string(chars);
        }
    }
}
