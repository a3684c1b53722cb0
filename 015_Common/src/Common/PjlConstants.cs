/*
 * String and byte constants used to build and scan PJL job streams.
 */
namespace Common
{
    public class PjlConstants
    {
        public const string PjlStart = "\x1B%-12345X";

        public const string PjlPrefix = "@PJL";

        public const string JobCommand = "@PJL JOB";

        public const string EnterLanguage = "@PJL ENTER LANGUAGE=";

        public const string EnterPrefix = "@PJL ENTER";

        public const string LineFeed = "\n";

        /// <summary>
        /// ASCII line feed and carriage return, used to find line ends in raw job bytes.
        /// </summary>
        public const byte LineFeedByte = 10;

        public const byte CarriageReturnByte = 13;

        /// <summary>
        /// StartSequence is PjlStart, JobCommand and LineFeed joined; FooterSequence ends with
        /// PjlStart again.
        /// </summary>
        public const string StartSequence = "\x1B%-12345X@PJL JOB\n";

        public const string FooterSequence = "\x1B%-12345X@PJL EOJ\n\x1B%-12345X";

        //DEBUG ONLY
        public const string DriverForceBw = @"@PJL COMMENT YST-COLOR=GRAYSCALE";
    }
}
