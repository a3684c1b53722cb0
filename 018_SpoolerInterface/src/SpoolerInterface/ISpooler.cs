/*
 * A spooler contract covering initialization, start, job recovery, self-update and shutdown, with
 * its AppDomain exposed and RemoteTask arguments letting callers await completion.
 */
using System;
using System.Collections.Generic;

namespace SpoolerInterface;

public interface ISpooler
{
    AppDomain Domain { get; }
    bool Initialize();
    bool Start(Dictionary<string, string> userNameCache = null);
    void RunJobRecovery();
    bool InitializeSelfUpdate(string version, string spoolerServicePath, Action<RemoteTask> updateMe);
    /// <summary>
    /// Returns a string dictionary, the same type that Start accepts as userNameCache.
    /// </summary>
    Dictionary<string, string> StopCommunication(RemoteTask finishingRequestHandling, string newUiPath = "", IPrintNotifier surrogateNotifier = null);
    void Stop(RemoteTask stopping);
    IPrintNotifier PrintNotificationQueue { get; }
}
