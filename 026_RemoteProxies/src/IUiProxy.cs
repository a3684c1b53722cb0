/*
 * Contract for the UI-side counterpart. HttpClient starts it, waits on UiHasConnected and gets
 * Authorization tokens from it. Other members resolve user names, billing code ids and offline
 * printers, notify users, report processing start and end per job, and update the UI from a path.
 */
using Contracts;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Configuration;

namespace RemoteProxies
{
  public interface IUiProxy
  {
    /// <summary>
    /// When it is non-null, HttpClient waits on this event with no timeout before requesting a
    /// token.
    /// </summary>
    ManualResetEventSlim UiHasConnected { get; }
    bool Start();
    void Stop();
    Task<string> GetUserName(string domainUserName, AuthenticationType authenticationType);
    Task<string> GetAuthenticationToken(HttpAuthenticationConfiguration configuration);
    Task<long?> GetBillingCodeId(string domainUserName, JobInfo jobInfo);
    Task NotifyProcessingStart(string domainUserName, KeyValuePair<Guid, string> jobGuidTitlePair);
    Task NotifyProcessingEnd(string domainUserName, KeyValuePair<Guid, string> jobGuidTitlePair);
    Task NotifyUser(string title, string message, string userName = null, NotificationType type = NotificationType.Error);
    Task NotifyUser(WindowNotification windowNotification);
    Task<Printer> GetOfflinePrinter(string domainUserName, List<Printer> printers);
    Task UpdateUi(string path);
    Task<string> GetCurrentUserName(string domainUserName, string template);
  }
}
