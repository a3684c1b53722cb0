/*
 * Turns assignment of the ConfigurationChanged property into an event subscription: the assigned
 * Action<string[]> is attached to ConfigurationChangeNotifier instead of being stored.
 */
using System;
using Castle.Components.DictionaryAdapter;

namespace Configuration.Attributes
{
    public class NotifyConfigurationChangedAttribute : DictionaryBehaviorAttribute, IDictionaryPropertySetter, IPropertyDescriptorInitializer
    {
        public IConfigurationChangeNotifier ConfigurationChangeNotifier { get; set; }

        public bool SetPropertyValue(IDictionaryAdapter dictionaryAdapter, string key, ref object value, PropertyDescriptor property)
        {
            var action = value as Action<string[]>;
            if (action != null && ConfigurationChangeNotifier != null)
            {
                // Each assignment adds a handler: assigning the same delegate twice subscribes it
                // twice, and assigning null removes nothing.
                ConfigurationChangeNotifier.ConfigurationChanged += action;
            }
            // False tells the adapter not to write the delegate into the dictionary.
            return false;
        }

        public void Initialize(PropertyDescriptor propertyDescriptor, object[] behaviors)
        {
            propertyDescriptor.Fetch = false;
        }
    }
}
