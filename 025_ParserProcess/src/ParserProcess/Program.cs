/*
 * Entry point of a child process that reads a print job from standard input, runs JobRenderer over
 * it and reports the outcome through the exit code: 0 on success, -1 on failure. The activity ID
 * in the first argument scopes all log entries, so it is parsed before anything else.
 */
using System;
using System.Globalization;
using System.Threading;
using Logging;
using NLog;

namespace ParserProcess
{
    internal class Program
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private static int Main(string[] args)
        {
            ActivityLogging.SetupActivityIdLayout();

            Guid activityId;
            // Without a valid activity ID no logging scope can be set up, so the raw arguments are
            // logged and the process exits with -1.
            if (args.Length < 1 || !Guid.TryParse(args[0], out activityId))
            {
                logger.Error($"Could not parse activity ID from arguments, ParserProcess started with arguments [{string.Join(", ", args)}].");
                return -1;
            }

            using (new ActivityScope(activityId))
            {   
                logger.Info($"ParserProcess started with arguments [{string.Join(", ", args)}].");

                // Set before Options.Parse and rendering, so culture-sensitive parsing and the dpi
                // strings use English formatting.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en");
                // Registered before Options.Parse, so exceptions thrown while parsing arguments
                // reach UnhandledException.
                AppDomain.CurrentDomain.UnhandledException += Program.UnhandledException;

                int exitCode;
                var options = Options.Parse(args);
                // Dispose releases the standard streams and the native parser handle.
                using (var jobProcess = new JobRenderer(Console.OpenStandardInput(), Console.OpenStandardOutput(), options))
                {
                    exitCode = jobProcess.Render() ? 0 : -1;
                }

                logger.Info($"ParserProcess finished with exit code [{exitCode}].");
                return exitCode;
            }
        }

        /// <summary>
        /// Writes the message to standard error, logs the exception and ends the process with -1;
        /// any error raised while doing so is swallowed.
        /// </summary>
        private static void UnhandledException(object sender, UnhandledExceptionEventArgs exceptionEvent)
        {
            GC.Collect();

            var ex = exceptionEvent.ExceptionObject as Exception;
            // ReSharper disable once EmptyGeneralCatchClause
            try
            {
                Console.Error.WriteLine(ex.Message);
                logger.Error(ex, "Unhandled exception.");

                Environment.Exit(-1);
            }
            catch
            {
            }
        }
    }
}
