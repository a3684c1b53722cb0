using System.Xml;

namespace JobModifier
{
    /// <summary>
    /// Modifies node content and attributes.
    /// Intended to be used for &lt;XCPTScript&gt; nodes in header templates.
    /// </summary>
    internal static class XmlNodeExtensions
    {
        /// <summary>
        /// Adds or modifies specified node with attribute modification.
        /// </summary>
        /// <param name="destinationNode">Root node.</param>
        /// <param name="name">Node name.</param>
        /// <param name="innerValue">Node value.</param>
        /// <param name="syntaxValue">Node "syntax" attribute value.</param>
        /// <param name="preserveSpaces">Node "space" attribute value.</param>
        /// <param name="addIfExists">If true then force add new node regardless of its existing.</param>
        public static void AddOrModifyXcptNode(this XmlNode destinationNode,
            string name, string innerValue, Syntax? syntaxValue = null, bool preserveSpaces = false, bool addIfExists = false)
        {
            // "//name" searches the whole document, not only under destinationNode, so a matching
            // node elsewhere is modified in place. The name goes into the XPath unescaped.
            XmlNode node = destinationNode.SelectSingleNode($"//{name}");
            // A new node is always appended directly under destinationNode. addIfExists forces
            // this even when a match exists.
            if (addIfExists || node == null)
            {
                node = destinationNode.OwnerDocument.CreateElement(name);
                destinationNode.AppendChild(node);
            }

            // A null innerValue keeps the existing text, while an empty string clears it.
            if (innerValue != null)
            {
                node.InnerText = innerValue;
            }

            AddOrModifyAttributes(node, syntaxValue, preserveSpaces);
        }

        /// <summary>
        /// A null value writes no attribute, and an existing attribute is never removed.
        /// </summary>
        private static void AddOrModifyAttributes(XmlNode node, Syntax? syntaxValue, bool preserveSpaces)
        {
            AddOrModifyAttribute(node, "syntax", syntaxValue?.ToXmlString(), false);
            // "space" is created in the xml namespace so it serializes as xml:space="preserve". It
            // is written only when preserveSpaces is true.
            AddOrModifyAttribute(node, "space", preserveSpaces ? "preserve" : null, true);
        }

        private static void AddOrModifyAttribute(XmlNode node, string attributeName, string value, bool decorateWithNamespace)
        {
            if (value == null)
                return;

            XmlAttribute attribute;
            if (decorateWithNamespace)
            {
                attribute = node.OwnerDocument.CreateAttribute("xml", attributeName, "http://www.w3.org/XML/1998/namespace");
            }
            else
            {
                attribute = node.OwnerDocument.CreateAttribute(attributeName);
            }
            attribute.Value = value;
            // XmlAttributeCollection.Append replaces an attribute with the same name, so repeated
            // calls update the attribute instead of duplicating it.
            node.Attributes.Append(attribute);
        }

        public static string ToXmlString(this Syntax syntax)
        {
            switch (syntax)
            {
                case Syntax.Name:
                case Syntax.Integer:
                case Syntax.Keyword:
                case Syntax.Enum:
                    return syntax.ToString().ToLowerInvariant();

                // "1setOf" cannot be derived from the member name. Unlisted members return "",
                // which is non-null and is still written as syntax="".
                case Syntax.OneSetOf:
                    return "1setOf";

                default:
                    return "";
            }
        }
    }
}
