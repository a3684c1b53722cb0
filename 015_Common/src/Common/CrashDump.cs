/*
 * Writes a full-memory minidump of the running process through the Windows dbghelp API and packs
 * it, with copies of the log files, into a zip under ../CrashDumps. DumpToFile runs the whole
 * sequence: CreateDumpPath makes a timestamped work folder, the .dmp is written there, the folder
 * is zipped and deleted, and CleanOldDumps prunes old archives. A static semaphore lets only one
 * dump run at a time.
 */
using NLog;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;


namespace Common
{
    public static class CrashDump
    {
        /// <summary>
        /// Relative paths here resolve against the process's current working directory.
        /// </summary>
        private static readonly string crashDumpsPath = "../CrashDumps/";
        /// <summary>
        /// Initial count 1, so concurrent callers queue instead of writing into the same folders at
        /// once.
        /// </summary>
        private static readonly SemaphoreSlim dumping = new SemaphoreSlim(1);

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct MiniDumpExceptionInformation
        {
            public uint ThreadId;
            public IntPtr ExceptionPointers;
            [MarshalAs(UnmanagedType.Bool)]
            public bool ClientPointers;
        }

        [DllImport("dbghelp.dll", EntryPoint = "MiniDumpWriteDump", ExactSpelling = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool MiniDumpWriteDump(IntPtr hProcess, uint processId, SafeHandle hFile, uint dumpType, ref MiniDumpExceptionInformation expParam, IntPtr userStreamParam, IntPtr callbackParam);

        [DllImport("kernel32.dll", ExactSpelling = true)]
        private static extern uint GetCurrentThreadId();

        public static void DumpToFile()
        {
            // MiniDumpWithFullMemory
            const uint dumpType = 2;
            try
            {
                dumping.Wait();
                var currentProcess = Process.GetCurrentProcess();
                var processHandle = currentProcess.Handle;
                uint processId = (uint)currentProcess.Id;
                var expPointers = new MiniDumpExceptionInformation
                {
                    ClientPointers = false,
                    ThreadId = GetCurrentThreadId(),
                    ExceptionPointers = Marshal.GetExceptionPointers()
                };



                // The UTC file-time tick count gives each dump its own name, used for the work
                // folder, the .dmp inside it and the .zip.
                string dumpName = $"crashdump-{DateTime.UtcNow.ToFileTimeUtc()}";
                string dumpPath = crashDumpsPath + dumpName;

                using (FileStream stream = CreateDumpPath(dumpPath, dumpName))
                {
                    // The using block must close the dump file before the folder is zipped and
                    // deleted.
                    MiniDumpWriteDump(processHandle, processId, stream.SafeFileHandle, dumpType, ref expPointers, IntPtr.Zero, IntPtr.Zero);
                }

                ZipFile.CreateFromDirectory(dumpPath, $"{crashDumpsPath}/{dumpName}.zip", CompressionLevel.Fastest, true);
                Directory.Delete(dumpPath, true);

                CleanOldDumps();
            }
            finally
            {
                dumping.Release();
            }
        }

        /// <summary>
        /// Creates both folders and copies the logs in: spooler.log always, desktopinterface.log
        /// only if it exists. The caller owns the returned .dmp stream.
        /// </summary>
        private static FileStream CreateDumpPath(string dumpPath, string dumpName)
        {
            Directory.CreateDirectory(crashDumpsPath);
            Directory.CreateDirectory(dumpPath);
            File.Copy("../logs/spooler.log", $"{dumpPath}/spooler.log");

            if (File.Exists("../logs/desktopinterface.log"))
            {
                File.Copy("../logs/desktopinterface.log", $"{dumpPath}/desktopinterface.log");
            }
            return File.Create($"{dumpPath}/{dumpName}.dmp");
        }

        /// <summary>
        /// Keeps the three newest archives by creation time; with five zips sorted newest first,
        /// indexes 3 and 4 are deleted.
        /// </summary>
        private static void CleanOldDumps()
        {
            if (!Directory.Exists(crashDumpsPath)) return;
            var zipFiles = new DirectoryInfo(crashDumpsPath)
                .GetFiles("*.zip")
                .OrderByDescending(f => f.CreationTimeUtc)
                .ToArray();

            if (zipFiles.Length > 3)
            {
                for (int i = 3; i < zipFiles.Length; i++)
                {
                    zipFiles[i].Delete();
                }
            }
        }
    }
}
