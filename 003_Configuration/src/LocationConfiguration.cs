/*
 * Keeps the known network locations and the current one, persisted as JSON in locations.config.
 * The parameterless constructor loads the file through the JSON constructor and copies its state.
 * Update merges locations from network entries, may switch the current one, and saves. Changing
 * CurrentLocationId raises LocationChanged through Task.Run, so handlers do not run on the
 * setter's thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Common.Extensions;
using Contracts;
using Newtonsoft.Json;
using NLog;

namespace Configuration
{
    public class LocationConfiguration : ILocationConfiguration
    {
        readonly Logger logger = LogManager.GetCurrentClassLogger();
        string currentLocationId;
        /// <summary>
        /// Load may prefix this with "../../", and Save then writes to that same path.
        /// </summary>
        string locationsPath = "locations.config";
        /// <summary>
        /// Spooling flag of the current location at load time, copied into every location that
        /// Update adds.
        /// </summary>
        bool defaultSpooling;

        public DiscoveryMode DiscoveryMode { get; set; }
        public Dictionary<string, Location> Locations { get; private set; }
        public string CurrentLocationId
        {
            get
            {
                return currentLocationId;
            }
            set
            {
                if (currentLocationId != value)
                {
                    currentLocationId = value;
                    // Only a real change raises the event; Load assigns the field directly, so
                    // loading never raises it.
                    Task.Run(() => LocationChanged?.Invoke());
                }
            }
        }
        [JsonIgnore]
        public Location Current => Locations[CurrentLocationId];
        [JsonIgnore]
        public Action LocationChanged { get; set; }

        public LocationConfiguration()
        {
            Load();
        }

        [JsonConstructor]
        public LocationConfiguration(Dictionary<string, Location> locations, string currentLocationId)
        {
            Locations = locations;
            CurrentLocationId = currentLocationId;
            defaultSpooling = Current.Spooling;
        }

        public void Update(List<NetworkEntry> networkEntries)
        {
            DiscoveryMode = DiscoveryMode.DhcpOption9;
            // Entries whose id is already known are skipped. Because the filter runs per item, a
            // repeated new id later in the same list is skipped too, instead of failing Add.
            foreach (var newLocation in networkEntries.Select(Location.FromNetworkEntry).Where(newLocation => !Locations.ContainsKey(newLocation.Id)))
            {
                logger.Debug($"Adding new location {newLocation.Name} with {newLocation.Addresses.Length} endpoints.");
                newLocation.Spooling = defaultSpooling;
                Locations.Add(newLocation.Id, newLocation);
            }

            var current = networkEntries.FirstOrDefault(l => l.Attributes.ContainsKey("current"));
            var currentId = current == null ? null : Location.FromNetworkEntry(current).Id;
            if (currentId != null && currentId != CurrentLocationId)
            {
                CurrentLocationId = currentId;
                // Once a current location arrives from the network, the entry keyed by the empty
                // string is dropped.
                Locations.Remove("");
            }

            Save();
        }

        public void Load()
        {
            if (!File.Exists(locationsPath))
            {
                // Falls back to a path two folders up; if neither file exists, File.ReadAllText
                // throws.
                locationsPath = "../../" + locationsPath;
            }
            var newConfiguration = JsonConvert.DeserializeObject<LocationConfiguration>(File.ReadAllText(locationsPath));
            Locations = newConfiguration.Locations;
            currentLocationId = newConfiguration.CurrentLocationId;
            defaultSpooling = Current.Spooling;
            DiscoveryMode = newConfiguration.DiscoveryMode;
            logger.Info($"Locations loaded. [{this}].");
        }

        public void Save()
        {
            // Current and LocationChanged are JsonIgnore, so the file holds DiscoveryMode,
            // Locations and CurrentLocationId; the JSON constructor takes the latter two.
            var json = JsonConvert.SerializeObject(this, new JsonSerializerSettings().IgnoreDictionaryKeys());
            try
            {
                File.WriteAllText(locationsPath, json);
                logger.Debug($"Locations Saved. [{this}].");
            }
            catch (Exception e)
            {
                // A failed write is logged and swallowed, so Update still completes.
                logger.Warn(e, $"Locations not saved. [{this}].");
            }
        }

        public override string ToString()
        {
            return $"Location: current name: [{CurrentLocationId}], locations: [{string.Join(Environment.NewLine, Locations)}";
        }
    }
}
