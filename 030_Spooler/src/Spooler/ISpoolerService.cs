/*
 * Declares the contract for starting and stopping the print service.
 */
using System.Threading.Tasks;
using SpoolerInterface;

namespace Spooler
{
    public interface ISpoolerService
    {
        IPrintNotifier PrintNotificationQueue { get; }

        Task<bool> Start();
        Task Stop(IPrintNotifier surrogateNotifier = null);
    }
}
