/*
 * Pairs a started process with the task that completes with its ProcessResult.
 */
using System.Diagnostics;
using System.Threading.Tasks;

namespace Common
{
    public class RunningProcess
    {
        public readonly Process Process;

        public readonly Task<ProcessResult> Executing;

        public RunningProcess(Process process, Task<ProcessResult> executing)
        {
            Process = process;
            Executing = executing;
        }
    }
}
