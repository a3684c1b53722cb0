using System.Collections.Generic;
using System.Threading.Tasks;
using Configuration;
using Contracts;

namespace DesktopInterface.Providers
{
    /// <summary>
    /// Contract for the user-facing dialogs; the Task-returning members let callers await the
    /// user's answer, and ActiveDialogs exposes how many dialogs are open at once.
    /// </summary>
    public interface IDialogProvider
    {
        /// <summary>
        /// Gets the number of active dialogs.
        /// </summary>
        int ActiveDialogs { get; }

        /// <summary>
        /// Prompts the user with an interactive dialog that tries to authenticate the users credentials.
        /// </summary>
        /// <param name="authenticationType">The type of authentication the username and password must match.</param>
        /// <returns>A <see cref="Task{T}"/> representing the user name that was successfully authenticated.</returns>
        Task<string> GetAuthenticatedUserName(AuthenticationType authenticationType);

        /// <summary>
        /// Prompts the end user to select a printer from the given list.
        /// </summary>
        /// <returns>The task which contains the printer that the user selected.</returns>
        Task<Printer> GetOfflinePrinter(List<Printer> printers);

        /// <summary>
        /// Prompts the user to enter a billing code.
        /// </summary>
        /// <returns>Null if there is no assigned billing code otherwise return the id of the billing code assigned.</returns>
        Task<long?> GetBillingCodeId(JobInfo jobInfo);

        /// <summary>
        /// Adds a job GUID to be displayed in the job uploaded file name title listing.
        /// </summary>
        /// <param name="jobGuidTitlePair">The job GUID and its title.</param>
        void AddJobToProgressWindow(KeyValuePair<System.Guid, string> jobGuidTitlePair);

        /// <summary>
        /// Removes a job GUID that was previously displayed in the job uploaded file name title listing.
        /// </summary>
        /// <param name="jobGuidTitlePair">The job GUID and its title.</param>
        void RemoveJobFromProgressWindow(KeyValuePair<System.Guid, string> jobGuidTitlePair);

        /// <summary>
        /// Display a notification.
        /// </summary>
        /// <param name="windowNotification">The window notification representing what to display</param>
        void ShowNotification(WindowNotification windowNotification);
    }
}
