/*
 * Describes the application version offered by an update source or currently installed.
 * UpdateRequired compares the first applications of two manifests. WithUpdate returns a copy that
 * keeps the installed applications and status but takes the newer manifest's id and transition,
 * and its first application as PlannedUpdate. Transition and both derived properties are skipped
 * when writing JSON.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace Contracts.ManagementServer
{
    public class UpdateManifest
    {
        public readonly string Id;
        public readonly List<Application> Applications;
        public UpdateStatus? UpdateStatus { get; set; }

        [JsonIgnore]
        public readonly Transition Transition;

        /// <summary>
        /// Only the first application counts; this is null when the list is null or empty.
        /// </summary>
        [JsonIgnore]
        public ApplicationInfo ApplicationInfo => Applications?.FirstOrDefault()?.ApplicationInfo;

        /// <summary>
        /// Set only by WithUpdate; it stays null on manifests built by either constructor.
        /// </summary>
        [JsonIgnore]
        public ApplicationInfo PlannedUpdate { get; private set; }

        [JsonConstructor]
        public UpdateManifest(string id, Transition transition, List<Application> applications)
        {
            Id = id.ToLowerInvariant();
            Transition = transition;
            Applications = applications;
        }

        public UpdateManifest(string name, string version)
        {
            // Id and Transition stay null here, yet WithUpdate lowercases newManifest.Id, so a
            // manifest passed to it needs an Id.
            Applications = new List<Application>() { new Application(new ApplicationInfo(name, version)) };
        }

        public bool UpdateRequired(UpdateManifest newManifest)
        {
            if (newManifest?.ApplicationInfo == null)
            {
                return false;
            }

            // Both sides are already lowercase. Versions compare as text: current app/1.0 against
            // app/1.1 gives true, against other/1.1 gives false, and 1.0 against 1.00 counts as a
            // change. The current manifest needs a first application.
            return ApplicationInfo.Version != newManifest.ApplicationInfo.Version
                    && ApplicationInfo.Name == newManifest.ApplicationInfo.Name;
        }

        public UpdateManifest WithUpdate(UpdateManifest newManifest)
        {
            return new UpdateManifest(newManifest.Id, newManifest.Transition, Applications)
            {
                UpdateStatus = UpdateStatus,
                PlannedUpdate = newManifest.ApplicationInfo
            };
        }
    }
}
