/*
 * Registers the configuration services in a Windsor container: the location configuration, one
 * provider that serves both the provider and change-notifier interfaces, and a dictionary adapter
 * for every interface in this assembly whose name ends in "Configuration". Local configuration is
 * loaded during Install, before those adapters are registered, so the settings file is read at
 * install time. Each adapter is built by a factory method that first wires providers into the
 * adapter's key and change attributes. The adapter is then created over the provider's
 * Configuration dictionary.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Castle.Components.DictionaryAdapter;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Configuration.Attributes;

namespace Configuration
{
	public class ConfigurationInstaller : IWindsorInstaller
	{
		#region IWindsorInstaller

		public void Install(IWindsorContainer container, IConfigurationStore store)
		{
			container.Register(Component
				.For<ILocationConfiguration>()
				.ImplementedBy<LocationConfiguration>());

			// Windsor's default singleton lifestyle makes both interfaces resolve to this one
			// instance, which is also the object loaded below.
			container.Register(Component
				.For<IConfigurationProvider, IConfigurationChangeNotifier>()
				.ImplementedBy<ConfigurationProvider>());

			var adapterFactory = new DictionaryAdapterFactory();

			var configurationProvider = container.Resolve<IConfigurationProvider>();
			configurationProvider.InitializeLocalConfiguration();

			container.Register(
				Types
					.FromThisAssembly()
					.Where(t => t.IsInterface && t.Name.EndsWith("Configuration"))
					.Configure(c =>
						c.UsingFactoryMethod((kernel, ctx) =>
						{
							var metaAdapter = adapterFactory.GetAdapterMeta(c.Implementation);
							InjectAttributes(container, metaAdapter);

							return metaAdapter.CreateInstance(
								configurationProvider.Configuration as IDictionary, null);
						})));
		}
		#endregion
		/// <summary>
		/// Key attributes get providers only when a remote provider is registered, and otherwise
		/// keep whatever they already held. Only the first property that carries a notify attribute
		/// is wired.
		/// </summary>
		private void InjectAttributes(IWindsorContainer container, DictionaryAdapterMeta metaAdapter)
		{
			var keyProperties = metaAdapter.Properties.Select(property => property.Value.Behaviors.OfType<ConfigurationKeyAttribute>().FirstOrDefault());
			foreach (var key in keyProperties)
			{
				if (key != null && container.Kernel.HasComponent(typeof(IRemoteConfigurationProvider)))
				{
					key.ConfigurationProvider = container.Resolve<IConfigurationProvider>();
					key.RemoteConfigurationProvider = container.Resolve<IRemoteConfigurationProvider>();
				}
			}

			var notifyProperty = metaAdapter.Properties.FirstOrDefault(property => property.Value.Behaviors.Any(b => b is NotifyConfigurationChangedAttribute));
			var notifyAttribute = notifyProperty.Value?.Behaviors.OfType<NotifyConfigurationChangedAttribute>().FirstOrDefault();

			if (notifyAttribute != null && container.Kernel.HasComponent(typeof(IConfigurationChangeNotifier)))
			{
				notifyAttribute.ConfigurationChangeNotifier = container.Resolve<IConfigurationChangeNotifier>();
			}
		}
	}
}
