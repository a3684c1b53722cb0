using System;
using System.Collections.Generic;
using SandboxLib.Cache;

namespace SandboxLib.Foundations
{
    /// <summary>
    /// Provides Dependency Injection on Instances
    /// 
    /// When the first types are registered, the DI caches it by the type
    /// When imported they can be imported as the same type
    /// 
    /// When a whole category is cleared it will remove all type implementations registered by that category
    /// </summary>
    public static class DI
    {
        /// <summary>
        /// One instance per key type. Register, RegisterInterface and ImportOrCreate all use
        /// Dictionary.Add, so registering a type already present throws.
        /// </summary>
        static Dictionary<Type, object> dependencies;
        /// <summary>
        /// Records which keys were registered under each category so Clear(category) can remove
        /// them together.
        /// </summary>
        static CacheMap<Type, Type> categories;

        static DI()
        {
            dependencies = new Dictionary<Type, object>();
            categories = new CacheMap<Type, Type>();
        }

        /// <summary>
        /// Registers a class type samd as its Instance
        /// </summary>
        public static void Register<T>(T instance, Type category = null)
        {
            // The key is the static type T at the call site, not instance.GetType(), so a subclass
            // passed as its base type is stored under the base.
            dependencies.Add(typeof(T), instance);
            if (category != null)
            {
                categories.Add(category, typeof(T));
            }
        }

        /// <summary>
        /// Registers a class instance with an interface type so when this class is imported as an interface Type it will return it instance
        /// </summary>
        public static void RegisterInterface<T>(Type interfaceType, T instance, Type category = null)
        {
            // The instance is stored under interfaceType with no check that T implements it. A
            // mismatch fails only at Import, when the cast throws.
            dependencies.Add(interfaceType, instance);
            if (category != null)
            {
                categories.Add(category, interfaceType);
            }
        }

        /// <summary>
        /// Imports a class or interface type registered in DI
        /// </summary>
        public static T Import<T>()
        {
            // Unregistered types throw instead of returning default.
            Type key = typeof(T);
            if (!dependencies.TryGetValue(key, out object value))
            {
                throw new KeyNotFoundException();
            }
            return (T)value;
        }

        /// <summary>
        /// By Default a class type will return an instance of the class.
        /// If a class is not registered in DI then it will create a new instance and register it.
        /// 
        /// Categories are for when classes share reference to a DI registered type but dont want to share a root class.
        /// When the class is registered the classes registered type is Cached for that Category.
        /// When the category is Cleared any Class type or Interface registered by that category is removed.
        /// </summary>
        public static T ImportOrCreate<T>(Type category = null)
        {
            // A type that is not registered is built with its parameterless constructor, which
            // throws if it has none. It is then stored, so later imports return the same instance.
            Type key = typeof(T);
            if (!dependencies.TryGetValue(key, out object value))
            {
                value = Activator.CreateInstance<T>();
                dependencies.Add(key, value);
                if (category != null)
                {
                    categories.Add(category, key);
                }
            }
            return (T)value;
        }

        /// <summary>
        /// With no category everything is dropped. With a category only the keys registered under
        /// it are removed, and then the category itself.
        /// </summary>
        public static void Clear(Type category = null)
        {
            if (category == null)
            {
                dependencies.Clear();
                categories.Clear();
                return;
            }

            foreach (var item in categories.For(category))
            {
                dependencies.Remove(item);
            }

            categories.Remove(category);
        }

        /// <summary>
        /// Removes only the instance. Any category entry still pointing at this type stays in
        /// categories.
        /// </summary>
        public static void Remove(Type instance)
        {
            dependencies.Remove(instance);
        }
    }
}
