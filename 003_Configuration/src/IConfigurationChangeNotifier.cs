/*
 * Assigning ConfigurationChanged subscribes the handler through
 * NotifyConfigurationChangedAttribute instead of storing it.
 */
using System;
using Configuration.Attributes;

namespace Configuration
{
    public interface IConfigurationChangeNotifier
    {
        [NotifyConfigurationChanged]
        Action<string[]> ConfigurationChanged { get; set; }
    }
}
