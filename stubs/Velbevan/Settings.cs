// Stand-in for the settings host (not in the repo): the contracts between it and its settings
// plug-ins. The host gives each plug-in a context that does the actual loading and saving.
using System.Collections.Generic;

namespace Velbevan
{
    public enum SettingsEnumerationMode
    {
        Load,
        Save,
        Delete
    }

    /// <summary>
    /// The host's side: a null setting name stands for all settings of the plug-in.
    /// </summary>
    public interface ISettingsContext
    {
        void LoadSettings(string settingName, SettingsBasePlugin plugin);
        void SaveSettings(string settingName, SettingsBasePlugin plugin);
        void DeleteSettings(string settingName, SettingsBasePlugin plugin);
    }

    public abstract class SettingsBasePlugin
    {
        public abstract string PluginName { get; }

        /// <summary>Set by the host when it loads the plug-in.</summary>
        public ISettingsContext Context { get; set; }
    }

    public interface IStaticSettingsPlugin
    {
        string PluginName { get; }
        void LoadSettings();
        void SaveSettings();
        void DeleteSettings();
        void LoadSetting(string settingName);
        void SaveSetting(string settingName);
        void DeleteSetting(string settingName);
        bool Contains(string settingName);
        T GetSetting<T>(string settingName);
        void SetSetting<T>(string settingName, T settingValue);
        IEnumerator<string> GetEnumerator();
        int Count { get; }
    }
}
