using System;
using System.Reflection;

namespace SandboxLib.Utils
{
    /// <summary>
    /// A member being (de)serialised: its name, type and value, and the instance that holds it.
    /// </summary>
    public class UsefulMemberInfo
    {
        public string Name { get; set; }

        public Type Type { get; set; }

        public object Value { get; set; }

        public object Instance { get; set; }

        public UsefulMemberInfo Parent { get; set; }

        public MemberInfo Member { get; set; }

        /// <summary>
        /// Sets the field or property on Instance.
        /// </summary>
        public void SetValue(object value)
        {
            Value = value;
            if (Member is FieldInfo field)
            {
                field.SetValue(Instance, value);
            }
            else if (Member is PropertyInfo property && property.CanWrite)
            {
                property.SetValue(Instance, value);
            }
        }
    }

    /// <summary>
    /// Marks a type that gives TwoWaySerialiser its own member converters through a public static
    /// GetCustomTwoWaySerialiserTable().
    /// </summary>
    public interface ICustomisedTwoWaySerialiser
    {
    }
}
