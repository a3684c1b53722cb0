/*
 * Contract for the set of known locations and the current one. LocationConfiguration implements it
 * by loading and saving a JSON file and raising LocationChanged when the current id changes.
 */
using System;
using System.Collections.Generic;
using Contracts;

namespace Configuration
{
    public interface ILocationConfiguration
    {
        DiscoveryMode DiscoveryMode { get; set; }
        Dictionary<string, Location> Locations { get; }
        string CurrentLocationId { get; set; }
        Location Current { get; }
        Action LocationChanged { get; set; }
        void Update(List<NetworkEntry> networkEntries);
        void Load();
        void Save();
    }
}
