/*
 * Checks two plug-in assemblies the way a host meets them. The StaticSettings plug-in is found by
 * its contract, created, given a recording context, and its bulk settings calls are checked to
 * reach that context. The lobby plug-in is only inspected through a metadata-only load context, so
 * its export and import attributes are read without running any of its code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Reflection;
using System.Linq;
using Velbevan;
using Xunit;

namespace Plugins.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Records every settings call as text. A null setting name is written as "all", so the
        /// expected strings show that bulk calls pass null rather than a setting name.
        /// </summary>
        class HostContext : ISettingsContext
        {
            public readonly List<string> Calls = new List<string>();
            public void LoadSettings(string settingName, SettingsBasePlugin plugin) => Calls.Add($"load {settingName ?? "all"} of {plugin.PluginName}");
            public void SaveSettings(string settingName, SettingsBasePlugin plugin) => Calls.Add($"save {settingName ?? "all"} of {plugin.PluginName}");
            public void DeleteSettings(string settingName, SettingsBasePlugin plugin) => Calls.Add($"delete {settingName ?? "all"} of {plugin.PluginName}");
        }

        [Fact]
        public void StaticSettingsHandsItsBulkCallsToTheHostContext()
        {
            // As a host loads it: found by its contract in the plug-in assembly, made, given a context.
            var type = System.Reflection.Assembly.Load("Velbevan.StaticSettings").GetTypes().Single(t => typeof(IStaticSettingsPlugin).IsAssignableFrom(t));
            // Passing true lets a non-public parameterless constructor be used.
            var plugin = (SettingsBasePlugin)Activator.CreateInstance(type, true);
            var context = new HostContext();
            // The context is set before any settings call because those calls are forwarded to it.
            plugin.Context = context;

            var settings = (IStaticSettingsPlugin)plugin;
            settings.LoadSettings();
            settings.SaveSettings();
            settings.DeleteSettings();

            // The order of the list matters, and every entry names the plug-in as StaticSettings.
            Assert.Equal(new[] { "load all of StaticSettings", "save all of StaticSettings", "delete all of StaticSettings" }, context.Calls);
        }

        [Fact]
        public void LobbyPluginExportsItsCreatorAndImportsTheEditor()
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            // The resolver must be able to find every assembly the plug-in refers to: everything
            // in the references folder plus the three named files.
            var assemblies = Directory.GetFiles(Path.Combine(folder, "references"), "*.dll")
                .Concat(new[] { "Lego.Retail.LobbyPlugin.dll", "Lego.Retail.Lobby.dll", "NationalInstruments.X3.PluginInterfaces.dll" }.Select(name => Path.Combine(folder, name)));
            // Types from a MetadataLoadContext cannot be run or compared with runtime types. For
            // that reason, attributes are read as CustomAttributeData and matched by full name.
            using (var metadata = new MetadataLoadContext(new PathAssemblyResolver(assemblies), "mscorlib"))
            {
                var plugin = metadata.LoadFromAssemblyPath(Path.Combine(folder, "Lego.Retail.LobbyPlugin.dll"));
                var export = plugin.GetTypes().SelectMany(t => t.GetCustomAttributesData().Select(a => new { Type = t, Attribute = a }))
                    .Single(e => e.Attribute.Constructor.DeclaringType.FullName == typeof(ExportAttribute).FullName);
                // The first constructor argument of the Export attribute is the contract type, and
                // the class must also implement that contract itself.
                Assert.Equal("Lego.Retail.Lobby.ICreateLobby", ((Type)export.Attribute.ConstructorArguments[0].Value).FullName);
                Assert.Contains(export.Type.GetInterfaces(), i => i.FullName == "Lego.Retail.Lobby.ICreateLobby");

                // Exactly one property carries an Import attribute. It must be of the editor type
                // and have a setter so the import can be assigned.
                var import = export.Type.GetProperties().Single(p => p.GetCustomAttributesData().Any(a => a.Constructor.DeclaringType.FullName == typeof(ImportAttribute).FullName));
                Assert.Equal("NationalInstruments.X3.PluginInterfaces.IX3Editor", import.PropertyType.FullName);
                Assert.NotNull(import.SetMethod);
            }
        }
    }
}
