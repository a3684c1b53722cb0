using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace CodeModel.Blockly.Models
{
    /// <summary>
    /// Reading Blockly XML: a node's attribute by name, its whole-number attributes (x, y) and its
    /// child elements.
    /// </summary>
    public static class XmlNodeExt
    {
        public static XmlAttribute Attribute(this XmlNode node, string name)
        {
            return node.Attributes?[name];
        }

        /// <summary>
        /// 0 when the attribute is missing or not a number; a fraction is cut off.
        /// </summary>
        public static int AttributeAsInt(this XmlNode node, string name)
        {
            return double.TryParse(node.Attribute(name)?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? (int)value : 0;
        }

        public static IEnumerable<XmlNode> Elements(this XmlNode node)
        {
            return node.ChildNodes.OfType<XmlElement>();
        }
    }
}
