using System;
using System.Collections.Generic;
using System.Linq;

namespace SandboxLib.Utils
{
    public static class CollectionExt
    {
        /// <summary>
        /// The type's name as written in C#, e.g. "Dictionary&lt;String, List&lt;Int32&gt;&gt;".
        /// </summary>
        public static string PrettyTypeName(this Type type)
        {
            if (!type.IsGenericType)
            {
                return type.Name;
            }

            var name = type.Name.Substring(0, type.Name.IndexOf('`'));
            return name + "<" + string.Join(", ", type.GetGenericArguments().Select(PrettyTypeName)) + ">";
        }
    }
}
