/*
 * Helpers that turn a header name or line prefix into a regex-and-substitution HeaderModification
 * and append it to a list. Guards add whole modification groups only when the job contains PJL or
 * PostScript. ReplaceValue, ReplaceQuotedValue and Remove all build on Replace.
 */
using System.Collections.Generic;
using System.Text;
using Common;
using Contracts;

namespace JobModifier
{
    internal static class HeaderModificationExtensions
    {
        public static void Replace(this List<HeaderModification> modifications, string pattern, string substitution, bool addWhenNotFoundBeforeInsertionLine = true)
        {
            // Appending .*\n makes the pattern match the rest of the line including its newline.
            // The whole line is then replaced by the substitution plus a fresh newline.
            modifications.Add(new HeaderModification(pattern + ".*\n", RemoveControlCharacters(substitution) + "\n", addWhenNotFoundBeforeInsertionLine));
        }

        /// <summary>
        /// Strips every control character, CR and LF included, so a value cannot split the
        /// substitution into extra lines. Null or empty input comes back unchanged.
        /// </summary>
        private static string RemoveControlCharacters(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            StringBuilder builder = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (!char.IsControl(c))
                    builder.Append(c);
            }
            return builder.ToString();
        }

        public static void ReplaceQuotedValue(this List<HeaderModification> modifications, string variableName, string newValue,
            bool addWhenNotFoundBeforeInsertionLine = true)
        {
            // Double quotes are removed from the value before it is wrapped in quotes, and a null
            // value yields NAME="".
            modifications.Replace(@".*@PJL\s+SET\s+" + variableName + @"\s*=", "@PJL SET " + variableName + "=\"" + newValue?.Replace("\"", string.Empty) + "\"", addWhenNotFoundBeforeInsertionLine);
        }

        public static void ReplaceValue(this List<HeaderModification> modifications, string variableName, string newValue,
            bool addWhenNotFoundBeforeInsertionLine = true)
        {
            // The name goes into the regex unescaped, so callers can pass a fragment such as
            // JOBATTR="JobAcct1 to match an attribute line.
            modifications.Replace(@".*@PJL\s+SET\s+" + variableName + @"\s*=", "@PJL SET " + variableName + "=" + newValue, addWhenNotFoundBeforeInsertionLine);
        }

        public static void Add(this List<HeaderModification> modifications, string substitution)
        {
            // The pattern is null and the add flag is true, so this entry carries only text to
            // add.
            modifications.Add(new HeaderModification(null, substitution + "\n", true));
        }

        public static void Remove(this List<HeaderModification> modifications, string headerName)
        {
            // The matching line becomes an empty line, because the empty substitution still gets a
            // newline; the add flag is passed as false.
            modifications.Replace(@".*@PJL\s+SET\s+" + headerName + @"\s*=", string.Empty, false);
        }

        public static void AddPjlModification(this List<IHeaderModificationGroup> modifications, PrintRequest request, IHeaderModificationGroup modificationGroup)
        {
            if (request.JobWillContainPjl())
            {
                modifications.Add(modificationGroup);
            }
        }

        public static void AddPostScriptModification(this List<IHeaderModificationGroup> modifications, PrintRequest request, IHeaderModificationGroup modificationGroup)

        {
            if (request.PrintJob.JobLanguages.Contains(JobLanguage.PostScript))
            {
                modifications.Add(modificationGroup);
            }
        }
    }
}
