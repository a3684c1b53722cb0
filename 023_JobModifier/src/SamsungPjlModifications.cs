/*
 * Records PJL header edits that turn job hold off and write the user name and job title into the
 * quoted USERNAME and JOBNAME values and into three COMMENT lines, which are found by anchored
 * regexes. These edits are inserted before "@PJL ENTER".
 */
using Contracts;

namespace JobModifier
{
    class SamsungPjlModifications : IHeaderModificationGroup
    {
        internal const int JobTitleMaxlength = 60;
        public System.Collections.Generic.List<HeaderModification> Modifications { get; }
        public string InsertionLinePrefix => "@PJL ENTER";

        public SamsungPjlModifications(PrintRequest printRequest)
        {
            Modifications = new System.Collections.Generic.List<HeaderModification>();
            Modifications.ReplaceValue("HOLD", "OFF", true);
            Modifications.ReplaceQuotedValue("USERNAME", printRequest.User.UserName, true);
            // JOBNAME receives the title cut to 60 characters, while DOCNAME below gets the full
            // title.
            Modifications.ReplaceQuotedValue("JOBNAME", printRequest.PrintJob.GetTruncatedJobTitle(JobTitleMaxlength), true);
            Modifications.Replace("^@PJL\\s+SET\\s+COMMENT\\s+DOCNAME\\s*=",
                $"@PJL SET COMMENT DOCNAME=\"{PjlText(printRequest.PrintJob.JobTitle)}\"", true);
            Modifications.Replace("^@PJL\\s+SET\\s+COMMENT\\s+USERNAME\\s*=",
                $"@PJL SET COMMENT USERNAME=\"{PjlText(printRequest.User.UserName)}\"", true);
            Modifications.Replace("^@PJL\\s+SET\\s+COMMENT\\s+\"Username:",
                $"@PJL SET COMMENT \"Username: {PjlText(printRequest.User.UserName)}\"", true);
        }

        /// <summary>
        /// Replaces each control character with a space and each double quote with a single quote,
        /// so the value cannot close the surrounding quotes or split the line. For example, "a"b"
        /// followed by a newline becomes "a'b ". Null or empty input is returned unchanged.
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
