using System;
using System.Diagnostics;
using NLog;

namespace Common
{
    /// <summary>
    /// Provides performance monitoring for this processes.
    /// </summary>
    public static class Performance
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        // Windows performance counters returns memory consumption as multiples of 1024.
        private const float conversionConstantMb = 0.0000009536743f;  // 1/1024/1024

        private static readonly PerformanceCounter cpuCounter;
        private static readonly PerformanceCounter ramCounter;
        /// <summary>
        /// True only if creating the counters threw. The counters are then null, and LogInfo must
        /// not read them.
        /// </summary>
        private static readonly bool counterFails;

        /// <summary>
        /// Provides the CPU workload that the current process is creating. 
        /// Note that the actual workload is divided among all existing cores.
        /// </summary>
        public static float CpuWorkLoadPercentage
        {
            get
            {
                // A process's % Processor Time can reach 100 per core. Dividing by the core count
                // gives the share of the whole machine, e.g. 200 on 4 cores gives 50. The first
                // NextValue of this rate counter returns 0.
                return cpuCounter.NextValue() / Environment.ProcessorCount;
            }
        }

        /// <summary>
        /// Provides information on how much memory does the current process consume (does not include memory taken by MSBuild and other helper processes).
        /// </summary>
        public static float MemoryConsumptionMb
        {
            get
            {
                // Private Bytes is in bytes, so 52428800 times the constant gives about 50.00 MB.
                return ramCounter.NextValue() * conversionConstantMb;
            }
        }

        /// <summary>
        /// Provides information on how much memory is consumed in the heap (which is important when diagnosing memory leaks in the services). Note that this
        /// method can take a lot of time to finish because of the forced garbage collection collector.
        /// </summary>
        public static float HeapMemoryConsumptionMb
        {
            get
            {
                // Passing true forces a full collection before measuring.
                return GC.GetTotalMemory(true) * conversionConstantMb;
            }
        }

        /// <summary>
        /// Failures are logged, not thrown, so the class stays usable without counters.
        /// </summary>
        static Performance()
        {
            try
            {
                cpuCounter = new PerformanceCounter("Process", "% Processor Time", Process.GetCurrentProcess().ProcessName);
                ramCounter = new PerformanceCounter("Process", "Private Bytes", Process.GetCurrentProcess().ProcessName);
            }
            catch (Exception e)
            {
                logger.Warn($@"Could not get CPU and RAM counters from the system - {e.Message}");
                counterFails = true;
            }
        }

        /// <summary>
        /// Returns the string containing the performance information that can be added to logs and otherwise displayed to the user.
        /// Can take a while to evaluate due to the size being calculated so should not be called too often (few seconds is fine).
        /// </summary>
        public static string LogInfo()
        {
            try
            {
                // Any exception while reading the counters is turned into the fixed text, so
                // logging callers never see it.
                return counterFails
                    ? $@"CpuPercentage=[N/A], MemoryMB=[N/A], HeapMemoryMB=[{HeapMemoryConsumptionMb:0.00}]"
                    : $@"CpuPercentage=[{CpuWorkLoadPercentage:0.00}], MemoryMB=[{MemoryConsumptionMb:0.00}], HeapMemoryMB=[{HeapMemoryConsumptionMb:0.00}]";
            }
            catch (Exception)
            {
                return "Performance counters not available";
            }
        }
    }
}
