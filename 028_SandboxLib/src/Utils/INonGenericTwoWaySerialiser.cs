using System.Collections.Generic;
using System.Xml.Linq;
using SandboxLib.Foundations;

namespace SandboxLib.Utils
{
    /// <summary>
    /// Serialiser that works on untyped objects and converts members to and from XML in both
    /// directions.
    /// </summary>
    public interface INonGenericTwoWaySerialiser
    {
        string DocumentPath { get; set; }

        /// <summary>
        /// Holds one serialiser per type so nested members of a type can share it.
        /// </summary>
        Dictionary<System.Type, INonGenericTwoWaySerialiser> SerialiserCache { get; set; }

        /// <summary>
        /// Custom to and from converters, looked up by member name string.
        /// </summary>
        Table<string, ToXmlMethod, FromXmlMethod> TInPropertiesCustomConverterTable { get; set; }

        /// <summary>
        /// Serialise a System.Object
        /// </summary>
        // adds a xml element with instance name
        XElement ToElement(object instance);

        /// <summary>
        /// Writes the instance as one attribute rather than as an element.
        /// </summary>
        XAttribute ToAttribute(object instance);

        // adds member to xml element using member name
        IEnumerable<XObject> MemberConversionToFile(UsefulMemberInfo member, ToXmlMethod memberCustomConverter = null);

        /// <summary>
        /// Converts to the member type
        /// </summary>
        /// <param name="parentObject">an element whose name matches a member name of the parent</param>
        // gets xml element from parent object merged with member name
        bool MemberConversionFromFile(XElement parentObject, UsefulMemberInfo member, bool isRoot, out object createdInstance, FromXmlMethod memberCustomConverter = null);
    }
}
