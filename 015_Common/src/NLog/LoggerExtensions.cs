/*
 * NLog Logger extensions that log the runtime environment and can write a crash dump after logging
 * an error.
 */
using System;
using Common;

namespace NLog
{
    public static class LoggerExtensions
    {
        public static void LogDotNetEnvironment(this Logger logger, string logPrefix = null)
        {
            Log(logger, LogLevel.Info, @"{0}Running under .NET Framework runtime version [{1}].", logPrefix, Environment.Version);

            string monoVersion = GetMonoVersion();
            if (!string.IsNullOrEmpty(monoVersion))
            {
                Log(logger, LogLevel.Info, @"{0}Running under Mono version [{1}].", logPrefix, monoVersion);
            }

            Log(logger, LogLevel.Info, @"{0}Running as [{1}] process.", logPrefix, Environment.Is64BitProcess ? "64bit" : "32bit");
        }

        private static void Log(Logger logger, LogLevel level, string message, params object[] arguments)
        {
            var logEventInfo = new LogEventInfo(level, logger.Name, null, message, arguments);
            // Passing this class as the wrapper type makes NLog skip these frames when it records
            // call-site information.
            logger.Log(typeof(LoggerExtensions), logEventInfo);
        }

        public static void ErrorWithDump(this Logger logger, Exception exception, string message, bool dumpMemory)
        {
            logger.Error(exception, message);

            // Dumps are skipped on Mac/Unix because CrashDump calls the Windows dbghelp and
            // kernel32 libraries.
            if (dumpMemory && !CurrentPlatform.IsMac)
            {
                CrashDump.DumpToFile();
            }
        }

        private static string GetMonoVersion()
        {
            // Type.GetType gives null outside Mono, so the method returns null there. On Mono the
            // version comes from the non-public static GetDisplayName.
            Type type = Type.GetType("Mono.Runtime");
            var displayName = type?.GetMethod("GetDisplayName", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            return displayName == null ? null : displayName.Invoke(null, null).ToString();
        }
    }
}
