/*
 * Contract for sending a JobInfo on and reporting success as a bool.
 */
using System.Threading.Tasks;
using Contracts;

namespace RemoteProxies
{
  public interface IJobTransferSender
  {
    Task<bool> TransferJob(JobInfo jobInfo);
  }
}
