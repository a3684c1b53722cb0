/*
 * Declares a disposable component that prepares updates using a completion callback.
 */
using System;
using Logging;
using SpoolerInterface;

namespace Spooler
{
    public interface IUpdateDownloader: IDisposable
    {
        void Initialize(string version, string spoolerServicePath, Action<RemoteTask> triggerUpdate);
    }
}
