/*
 * Builds PJL header edits, plus a second group of PostScript edits kept in PsModifications and
 * inserted before "%%Page:". The constructor fills both groups from one login and one job title
 * cut to 50 characters. The login is the user name, with '@' replaced when the configuration gives
 * a replacement. PJL values pass through PjlText, and PostScript values pass through PsText, which
 * also escapes backslashes and parentheses.
 */
using System.Collections.Generic;
using Contracts;

namespace JobModifier
{
    class ToshibaPjlModifications : IHeaderModificationGroup
    {
        public const int JobTitleMaxlength = 50;
        public List<HeaderModification> Modifications { get; }
        public string InsertionLinePrefix => "@PJL ENTER";
        /// <summary>
        /// This group has its own insertion prefix, so its edits are applied apart from the PJL
        /// ones in Modifications.
        /// </summary>
        public ToshibaPsModifications PsModifications { get; } = new ToshibaPsModifications();

        public ToshibaPjlModifications(Configuration.IDeliveryConfiguration deliveryConfiguration, PrintRequest printRequest)
        {
            Modifications = new List<HeaderModification>();
            var truncatedJobTitle = printRequest.PrintJob.GetTruncatedJobTitle(JobTitleMaxlength);
            // The user name is kept as is when no replacement is configured or it has no '@'. For
            // example, "name@domain" with replacement "%" becomes "name%domain".
            var userLogin = string.IsNullOrEmpty(deliveryConfiguration.LdapAtCharReplacement) || !printRequest.User.UserName.Contains("@") ? printRequest.User.UserName : printRequest.User.UserName.Replace("@", deliveryConfiguration.LdapAtCharReplacement);

            Modifications.Replace("@PJL\\s+JOB\\s+NAME", $"@PJL JOB NAME=\"{PjlText(truncatedJobTitle)}\"", true);
            Modifications.Replace("^@PJL\\s+COMMENT\\s+DSSC\\s+PRINT\\s+USERLOGIN", $"@PJL COMMENT DSSC PRINT USERLOGIN={PjlText(userLogin)}", true);
            Modifications.Replace("^@PJL\\s+COMMENT\\s+DSSC\\s+PRINT\\s+NICKNAME", $"@PJL COMMENT DSSC PRINT NICKNAME=\"{PjlText(userLogin)}\"", true);
            Modifications.Replace("^@PJL\\s+COMMENT\\s+DSSC\\s+PRINT\\s+PRINTMODE", "@PJL COMMENT DSSC PRINT PRINTMODE=NORMAL", true);
            Modifications.Replace("^@PJL\\s+COMMENT\\s+DSSC\\s+PRINT\\s+CERTIFIED", "@PJL COMMENT DSSC PRINT CERTIFIED=1", true);
            // These PostScript lines follow the PJL header, so they form a group of their own.
            PsModifications.Modifications.Replace("^\\t<</TSBPrivate\\s+\\(DSSC\\s+PRINT\\s+USERLOGIN", $"\t<</XXTSBPrivate (DSSC PRINT USERLOGIN=\"{PsText(userLogin)}\") >> setpagedevice\n", false);
            PsModifications.Modifications.Replace("^\\t<</TSBPrivate\\s+\\(DSSC\\s+JOB\\s+NAME", $"\t<</XXTSBPrivate (DSSC JOB NAME=\"{PsText(truncatedJobTitle)}\") >> setpagedevice\n", false);
            Modifications.Replace("^@PJL\\s+COMMENT\\s+ACCOUNTNAME", $"@PJL COMMENT ACCOUNTNAME=\"{PjlText(userLogin)}\" ACCOUNTTYPE=\"LDAP\"", true);
            Modifications.Replace("^@PJL\\s+OKIAUXJOBINFO", $"@PJL OKIAUXJOBINFO DATA=\"UserName={PjlText(userLogin)}\"", true);
            // The job id is used as the account id and as a prefix of the job name, which uses the
            // full, untruncated title. For example, id 42 with title "Report" gives
            // JOBNAME="42_Report".
            Modifications.Replace("^@PJL\\s+OKIJOBACCOUNTJOB", $"@PJL OKIJOBACCOUNTJOB JOBACCOUNTID={printRequest.PrintJob.JobId} USERID=\"{PjlText(userLogin)}\" JOBNAME=\"{printRequest.PrintJob.JobId}_{PjlText(printRequest.PrintJob.JobTitle)}\"", true);
            // This line is turned into a COMMENT line that keeps the OKIACCESSCONTROL text.
            Modifications.Replace("^@PJL\\s+OKIACCESSCONTROL", "@PJL COMMENT OKIACCESSCONTROL", true);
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

        /// <summary>
        /// Backslashes are escaped before parentheses so that the backslashes added for parentheses
        /// are not doubled. For example, "x(y)" becomes "x\(y\)".
        /// </summary>
        private static string PsText(string value)
        {
            var text = PjlText(value);
            if (string.IsNullOrEmpty(text)) return text;
            return text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        }
    }
}

namespace JobModifier
{
    using System.Collections.Generic;

    /// <summary>
    /// The Toshiba edits of PostScript setup lines, done before the first page.
    /// </summary>
    class ToshibaPsModifications : IHeaderModificationGroup
    {
        public List<HeaderModification> Modifications { get; } = new List<HeaderModification>();
        /// <summary>
        /// PostScript edits in this group are placed before the first "%%Page:" line.
        /// </summary>
        public string InsertionLinePrefix => "%%Page:";
    }
}
