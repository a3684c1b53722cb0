/*
 * Custom XML reader delegate: returns success and outputs the created instance.
 */
using System.Xml.Linq;

namespace SandboxLib.Utils
{
    public delegate bool FromXmlMethod(INonGenericTwoWaySerialiser serialiser, XElement parentElement, UsefulMemberInfo usefulMember, bool isRoot, out object createdInstance);
}
