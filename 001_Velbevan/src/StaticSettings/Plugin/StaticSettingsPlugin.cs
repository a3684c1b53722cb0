/*
 * Acts as a settings plugin whose bulk load, save and delete calls are passed on to the shared
 * Context, with null and the plugin itself as arguments. Every per-setting member does nothing or
 * reports nothing: Contains gives false, GetSetting gives the type's default, Count is zero and
 * enumeration yields no names.
 */
using System.Collections.Generic;
using System.Reflection;

namespace Velbevan.StaticSettings.Plugin
{
    class StaticSettingsPlugin : SettingsBasePlugin, IStaticSettingsPlugin
    {
        public override string PluginName
        {
            get { return "StaticSettings"; }
        }

        #region Public methods
        public void LoadSettings()
        {
            // SaveSettings and DeleteSettings pass Context the same argument pair: null, then this
            // instance.
            Context.LoadSettings(null, this);
        }

        public void SaveSettings()
        {
            Context.SaveSettings(null, this);
        }

        public void DeleteSettings()
        {
            Context.DeleteSettings(null, this);
        }

        public void LoadSetting(string settingName)
        {
        }

        public void SaveSetting(string settingName)
        {
        }

        public void DeleteSetting(string settingName)
        {
        }

        public bool Contains(string settingName)
        {
            return false;
        }

        public T GetSetting<T>(string settingName)
        {
            // A reference type gets null, and a value type gets its zero value, so GetSetting<int>
            // gives 0 and GetSetting<bool> gives false.
            return default(T);
        }

        public void SetSetting<T>(string settingName, T settingValue)
        {
        }

        public IEnumerator<string> GetEnumerator()
        {
            // Returns an empty enumerator, as this plugin reports no settings.
            return new List<string>().GetEnumerator();
        }

        public int Count
        {
            get { return 0; }
        }
        #endregion

        #region Private methods
        private void ProcessSetting(string settingName, SettingsEnumerationMode mode)
        {
            foreach (var item in Context.GetType().GetTypeInfo().DeclaredMembers)
            {
            }
        }
        #endregion
    }
}
