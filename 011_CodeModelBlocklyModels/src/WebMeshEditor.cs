/*
 * Stores a timeline tab's Blockly XML so XmlSerializer writes it as a CDATA element. Also keeps
 * transform stacks whose product follows block execution order. Each MatrixStack caches its
 * combined matrix until an item changes, and a static map keeps each block Id in at most one
 * stack.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using SandboxLib;
using SandboxLib.Utils;
using Microsoft.Xna.Framework;

namespace CodeModel.Blockly.Models {
    public class TimelineTabItem
    {

        public string Name { get; set; }

        public TimelineTabItemType Type { get; set; }

        [XmlIgnore]
        public string Xml { get; set; }

        /// <summary>
        /// Serialized in place of Xml. The getter pretty-prints the XML and throws on malformed
        /// text. The setter strips line breaks again, so "&lt;x&gt;\r\n&lt;y/&gt;&lt;/x&gt;"
        /// becomes "&lt;x&gt;&lt;y/&gt;&lt;/x&gt;".
        /// </summary>
        [XmlElement("CDataElement")]
        public System.Xml.XmlCDataSection BlocklyXml
        {
            get
            {
                string pXML;
                if (String.IsNullOrWhiteSpace(Xml))
                {
                    pXML = "";
                }
                else
                {
                    pXML = System.Xml.Linq.XDocument.Parse(Xml).ToString();
                }
                var xmlDoc = new System.Xml.XmlDocument();
                return xmlDoc.CreateCDataSection(pXML);
            }
            set
            {
                this.SetXmlAndRemoveWindowsLinebreaks(value.Value);
            }
        }

        public void SetXmlAndRemoveWindowsLinebreaks(string xml)
        {
            if (!String.IsNullOrWhiteSpace(xml))
            {
                xml = xml.Replace("\r\n", "");
                xml = xml.Replace("\n", "");
            }
            Xml = xml;
        }
    }

    public class MatrixStack
    {

        /// <summary>
        /// Shared by all stacks, it maps a block Id to the one stack that holds that block.
        /// </summary>
        static Dictionary<string, MatrixStack> TokenStacks = new Dictionary<string, MatrixStack>();

        List<MatrixStackItem> items = new List<MatrixStackItem>();
        Matrix final = Matrix.Identity;

        bool isDirty;

        /// <summary>
        /// Replaces the matrix of an item with the same token Id, or appends a new item. Either
        /// way, the cached product is marked stale.
        /// </summary>
        public void AddOrUpdate(BlocklyBlock token, Matrix matrix)
        {
            isDirty = true;
            UpdateTokenStackRef(token);
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].token.Id == token.Id)
                {
                    items[i].token = token;
                    items[i].matrix = matrix;
                    return;
                }
            }
            var newItem = new MatrixStackItem(token, matrix);
            items.Add(newItem);
        }

        void UpdateTokenStackRef(BlocklyBlock token)
        {
            MatrixStack stack;
            if (TokenStacks.TryGetValue(token.Id, out stack))
            {
                if (stack != this)
                {
                    // A token moving here is removed from its old stack, which is marked dirty so
                    // its product is recomputed.
                    stack.items.RemoveAt(stack.items.FindIndex(p => p.token.Id == token.Id));
                    stack.isDirty = true;
                    TokenStacks.Remove(token.Id);
                    stack = null;
                }
            }
            // The stack is null when the Id was absent or was just taken from another stack. An Id
            // already owned here is left alone.
            if (stack == null)
            {
                TokenStacks.Add(token.Id, this);
            }
        }


        public Matrix GetMatrix()
        {
            if (isDirty)
            {
                // Items are multiplied in ascending ExecutionIndex order, so indices 2 and 0 give
                // Identity × M0 × M2. The result is cached until the next AddOrUpdate.
                items.Sort(MatrixStackItemComparer.Static);
                final = Matrix.Identity;
                for (int i = 0; i < items.Count; i++)
                {
                    final *= items[i].matrix;
                }
                isDirty = false;
            }
            return final;
        }

    }

    public class MatrixStackItem
    {
        public MatrixStackItem(BlocklyBlock token, Matrix matrix)
        {
            this.token = token;
            this.matrix = matrix;
        }

        public BlocklyBlock token;
        public Matrix matrix;
    }

    public class MatrixStackItemComparer : IComparer<MatrixStackItem>
    {
        public int Compare(MatrixStackItem lhs, MatrixStackItem rhs)
        {
            return lhs.token.ExecutionIndex - rhs.token.ExecutionIndex;
        }
        public static MatrixStackItemComparer Static = new MatrixStackItemComparer();
    }

}
