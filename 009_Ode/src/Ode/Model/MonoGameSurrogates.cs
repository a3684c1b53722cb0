using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace Ode.Model
{
    /// <summary>
    /// Lets BinaryFormatter write MonoGame's math values (Vector3, Matrix, BoundingBox, Color…),
    /// which, unlike XNA's, are not marked serializable: each is written as its public fields.
    /// </summary>
    public class MonoGameSurrogates : SurrogateSelector, ISerializationSurrogate
    {
        public override ISerializationSurrogate GetSurrogate(Type type, StreamingContext context, out ISurrogateSelector selector)
        {
            if (type.IsValueType && type.Assembly == typeof(Microsoft.Xna.Framework.Vector3).Assembly)
            {
                selector = this;
                return this;
            }

            return base.GetSurrogate(type, context, out selector);
        }

        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            foreach (var field in obj.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                info.AddValue(field.Name, field.GetValue(obj));
            }
        }

        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            foreach (var field in obj.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                field.SetValue(obj, info.GetValue(field.Name, field.FieldType));
            }

            return obj;
        }
    }
}
