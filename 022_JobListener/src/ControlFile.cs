/*
 * Collects job attributes from LPR control-file commands and can then take a user name out of the
 * job title. SetAttributeFromCommand stores the P, T and N values as commands arrive.
 * ExtractUserFromTitle must run after them, because it splits whatever JobTitle holds at that
 * moment and may rewrite the stored title.
 */
using System;
using System.Text.RegularExpressions;
using Configuration;
using NLog;

namespace JobListener
{
    public class ControlFile
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private string jobName;
        private string jobTitle;

        public string UserName { get; private set; } = "";
        /// <summary>
        /// Falls back to the N command's value when no T command was seen, and to an empty string
        /// when neither was.
        /// </summary>
        public string JobTitle => jobTitle ?? jobName ?? "";

        public void SetAttributeFromCommand(LprCommand command)
        {
            // Operands are rejoined with single spaces. A command with any code other than P, T or
            // N changes nothing.
            var commandParameter = string.Join(" ", command.Operands);
            logger.Trace($"Processing LPR command [{command}].");

            if (command.Code == 'P')
                UserName = commandParameter;

            if (command.Code == 'T')
                jobTitle = commandParameter;

            if (command.Code == 'N')
                jobName = commandParameter;
        }

        public void ExtractUserFromTitle(IReceiveConfiguration configuration)
        {
            try
            {
                logger.Debug("Extracting username from job title.");
                // The delimiter setting is used as a regular expression pattern, not as literal
                // text.
                var parts = Regex.Split(JobTitle, configuration.UserNameDelimiterInJobTitle);
                // Example: delimiter "_", index 1 and title "report_jsmith_v2" split into three
                // parts, so the user name becomes "jsmith". If there are too few parts, UserName
                // keeps its earlier value.
                if (parts.Length <= configuration.UserNameIndexInJobTitle)
                {
                    logger.Warn($"Cannot extract username from title [{JobTitle}]. Title has only [{parts.Length}] parts, but user name index is [{configuration.UserNameIndexInJobTitle}].");
                    return;
                }
                UserName = parts[configuration.UserNameIndexInJobTitle];
                logger.Info($"Username [{UserName}] was parsed from job title [{JobTitle}].");

                if (configuration.PreserveJobTitle)
                    return;

                int index = 0;
                // The user name starts right after the delimiter match that precedes it, or at 0
                // when it is the first part. In the example the first "_" is at 6, so the start is
                // 7. Removing six characters gives "report__v2", and the replace then drops only
                // the first delimiter match, which leaves "report_v2".
                var userNameMatch = configuration.UserNameIndexInJobTitle == 0 ? null : Regex.Matches(JobTitle, configuration.UserNameDelimiterInJobTitle)[configuration.UserNameIndexInJobTitle - 1];
                var userNameStart = userNameMatch == null ? 0 : userNameMatch.Index + userNameMatch.Length;
                var jobTitleWithOutUserName = Regex.Replace(JobTitle.Remove(userNameStart, UserName.Length),
                    configuration.UserNameDelimiterInJobTitle, delimiter => ++index != configuration.UserNameIndexInJobTitle ? delimiter.ToString() : "");

                logger.Debug($"Username [{UserName}] is removed from job title [{JobTitle}]. New job title is [{jobTitleWithOutUserName}]");

                jobTitle = jobTitleWithOutUserName;
            }
            catch (Exception ex)
            {
                // Failures are only logged, so values set before the exception stay in place.
                logger.Error(ex, $"Problem occured when extracting username from title [{JobTitle}].");
            }
        }
    }
}
