/*
 * Custom converter delegate turning a member into a sequence of XML objects.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace SandboxLib.Utils
{
    public delegate IEnumerable<XObject> ToXmlMethod(INonGenericTwoWaySerialiser serialiser, UsefulMemberInfo usefulMemberInfo);
}
