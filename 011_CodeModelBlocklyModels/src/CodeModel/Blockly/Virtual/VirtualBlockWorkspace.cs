using System;
using System.Linq;
using System.Xml;
using CodeModel.Blockly.Models;
using CodeModel.Blockly.Models.Compose;

namespace CodeModel.Blockly.Virtual {
    /// <summary>
    /// Edits one workspace's blocks inside a transaction, in two forms: XML_ members edit the
    /// workspace's stored XML (its timeline item's first tab), JS_ members edit the workspace open
    /// in the Blockly editor (its XML is read from the editor, edited the same way and shown again).
    /// Each workspace records its XML for undo when it joins the transaction.
    /// </summary>
    public class VirtualBlockWorkspace {
        public readonly VirtualBlockManager manager;
        public readonly BlocklyTree tree;
        private XmlDocument document;

        public VirtualBlockWorkspace(VirtualBlockManager manager, BlocklyTree tree) {
            this.manager = manager;
            this.tree = tree;
            manager.CurrentTransaction?.Add(this);
        }

        private TimelineItem Item => BProject.Instance.Master.GetItemFor(tree) as TimelineItem;

        /// <summary>
        /// The workspace shown in the Blockly editor.
        /// </summary>
        public bool IsActiveWorkspace => BProject.OnChangeObj != null && !BProject.OnChangeObj.OnWelcomeScreen && tree == BProject.Instance.Master.SelectedTree;

        private XmlDocument Document {
            get {
                if (document == null) {
                    document = new XmlDocument();
                    var xml = Item?.TabItems.FirstOrDefault()?.Xml;
                    document.LoadXml(string.IsNullOrWhiteSpace(xml) ? "<xml xmlns=\"https://developers.google.com/blockly/xml\"></xml>" : xml);
                }
                return document;
            }
        }

        public VirtualBlock ToBlockWrapper(ComposeRuntimeLayer layer) {
            return new VirtualBlock(this, layer.Block, layer, layer.Parent);
        }

        /// <summary>
        /// A new block of the type: after the given block when there is one, else on the workspace
        /// (where the given first block of a chain stands, when there is one).
        /// </summary>
        public VirtualBlock CreateAndAddBlock(string jsName, VirtualBlock atPositionOf = null, VirtualBlock after = null) {
            var node = CreateBlockElement(jsName);
            if (after != null) {
                AddAsNext(node, XML_GetNodeById(after.block.Id));
            }
            else {
                var position = atPositionOf?.block.Position ?? Microsoft.Xna.Framework.Vector2.Zero;
                node.SetAttribute("x", position.X.ToString(System.Globalization.CultureInfo.InvariantCulture));
                node.SetAttribute("y", position.Y.ToString(System.Globalization.CultureInfo.InvariantCulture));
                Document.DocumentElement.AppendChild(node);
            }

            var block = BlocklyTree.CreateBlockFrom(node, after?.block.Parent, null, tree);
            if (after == null) {
                tree.AddRootBlock(block);
            }
            else {
                after.block.InsertBLockLLNext(block);
            }
            ShowInEditor();
            return new VirtualBlock(this, block, null, after?.parentLayer);
        }

        private XmlElement CreateBlockElement(string type) {
            var node = Document.CreateElement("block", Document.DocumentElement.NamespaceURI);
            node.SetAttribute("type", type);
            node.SetAttribute("id", Guid.NewGuid().ToString("N"));
            return node;
        }

        public XmlElement XML_GetNodeById(string id) {
            return Document.GetElementsByTagName("*").OfType<XmlElement>().FirstOrDefault(e => (e.LocalName == "block" || e.LocalName == "shadow") && e.GetAttribute("id") == id);
        }

        public void XML_AddOrUpdateAttribute(XmlNode node, string attribute, string value) {
            ((XmlElement)node).SetAttribute(attribute, value);
        }

        private XmlElement Child(XmlNode node, string elementName, string name) {
            return node.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == elementName && (name == null || e.GetAttribute("name") == name));
        }

        /// <summary>
        /// Puts the block (and the blocks after it) after the previous one; what followed the
        /// previous block follows the inserted chain.
        /// </summary>
        private void AddAsNext(XmlElement node, XmlElement previous) {
            var oldNext = Child(previous, "next", null);
            if (oldNext != null) {
                previous.RemoveChild(oldNext);
            }
            var next = Document.CreateElement("next", Document.DocumentElement.NamespaceURI);
            next.AppendChild(node);
            previous.AppendChild(next);
            if (oldNext != null) {
                var last = node;
                for (var lastNext = Child(last, "next", null); lastNext != null; lastNext = Child(last, "next", null)) {
                    last = (XmlElement)lastNext.FirstChild;
                }
                last.AppendChild(oldNext);
            }
        }

        public string XML_GetField(VirtualBlock block, string fieldName) {
            return Child(XML_GetNodeById(block.block.Id), "field", fieldName)?.InnerText;
        }

        public void XML_SetField(VirtualBlock block, string fieldName, string value) {
            var node = XML_GetNodeById(block.block.Id);
            var field = Child(node, "field", fieldName);
            if (field == null) {
                field = Document.CreateElement("field", Document.DocumentElement.NamespaceURI);
                field.SetAttribute("name", fieldName);
                node.AppendChild(field);
            }
            field.InnerText = value;
        }

        /// <summary>
        /// Takes the block out and gives its XML. healStack keeps the blocks after it where it was
        /// (only the block leaves); otherwise they leave with it.
        /// </summary>
        public string XML_RemoveBlock(VirtualBlock block, bool healStack, bool isInStack) {
            var node = XML_GetNodeById(block.block.Id);
            var holder = node.ParentNode;
            var next = Child(node, "next", null);
            holder.RemoveChild(node);
            if (healStack && next != null) {
                node.RemoveChild(next);
                var following = (XmlElement)next.FirstChild;
                if (holder.LocalName == "next") {
                    holder.AppendChild(following);
                }
                else {
                    following.SetAttribute("x", node.GetAttribute("x"));
                    following.SetAttribute("y", node.GetAttribute("y"));
                    holder.AppendChild(following);
                }
            }
            if (holder.LocalName == "next" && !holder.HasChildNodes) {
                holder.ParentNode.RemoveChild(holder);
            }
            node.RemoveAttribute("x");
            node.RemoveAttribute("y");
            return node.OuterXml;
        }

        public void XML_AddBlockXml(string xml, VirtualBlock previous, bool keepFollowing, VirtualBlockWorkspace source) {
            var node = Import(xml);
            AddAsNext(node, XML_GetNodeById(previous.block.Id));
        }

        public void XML_AddInputBlockXml(string xml, VirtualBlock parent, string inputName, VirtualBlockWorkspace source) {
            SetInput(XML_GetNodeById(parent.block.Id), inputName, Import(xml));
        }

        private XmlElement Import(string xml) {
            var fragment = new XmlDocument();
            fragment.LoadXml(xml);
            return (XmlElement)Document.ImportNode(fragment.DocumentElement, true);
        }

        private void SetInput(XmlElement parent, string inputName, XmlElement block) {
            var value = Child(parent, "value", inputName);
            if (value == null) {
                value = Document.CreateElement("value", Document.DocumentElement.NamespaceURI);
                value.SetAttribute("name", inputName);
                parent.AppendChild(value);
            }
            value.RemoveAll();
            value.SetAttribute("name", inputName);
            value.AppendChild(block);
        }

        /// <summary>
        /// A new block of the type in the input; an existing one stays unless deleteExisting.
        /// </summary>
        public VirtualBlock XML_CreateAndAddNewInputBlock(VirtualBlock parent, string inputName, string jsBlockName, bool deleteExisting) {
            var parentNode = XML_GetNodeById(parent.block.Id);
            var existing = (XmlElement)Child(parentNode, "value", inputName)?.FirstChild;
            var node = existing != null && !deleteExisting ? existing : CreateBlockElement(jsBlockName);
            if (node != existing) {
                SetInput(parentNode, inputName, node);
            }
            return new VirtualBlock(this, BlocklyTree.CreateBlockFrom(node, null, null, tree), null, null);
        }

        /// <summary>
        /// Renames the variable in every field that names it; true when any did.
        /// </summary>
        public bool RenameVariable(string oldName, string newName, bool updateJSIfIsActiveWorkspace) {
            if (IsActiveWorkspace && updateJSIfIsActiveWorkspace) {
                document = null;
                LoadFromEditor();
            }
            var fields = Document.GetElementsByTagName("*").OfType<XmlElement>().Where(e => e.LocalName == "field" && e.InnerText == oldName).ToList();
            fields.ForEach(f => f.InnerText = newName);
            foreach (var field in tree.RootBlocks.SelectMany(b => b.AllSelfAndDescendants).OfType<BlocklyField>().Where(f => f.Value == oldName)) {
                field.Value = newName;
            }
            if (fields.Count > 0 && updateJSIfIsActiveWorkspace) {
                ShowInEditor();
            }
            return fields.Count > 0;
        }

        public void SaveWorkspaceToFile() {
            var item = Item;
            if (document == null || item == null || item.TabItems.Count == 0) {
                return;
            }
            item.TabItems[0].SetXmlAndRemoveWindowsLinebreaks(document.OuterXml);
            item.Save(true);
        }

        #region The workspace open in the editor

        private string Script(string script) {
            string result = null;
            BProject.Instance.UIDispatchActionAndWait(() => result = BProject.OnChangeObj.browser.ExecuteScript(script));
            return result;
        }

        public string JS_GetXml() {
            return Script("return Blockly.Xml.domToText(Blockly.Xml.workspaceToDom(Blockly.getMainWorkspace()));");
        }

        private void LoadFromEditor() {
            document = new XmlDocument();
            document.LoadXml(JS_GetXml());
        }

        /// <summary>
        /// Shows the edited XML in the editor, when this workspace is open there.
        /// </summary>
        private void ShowInEditor() {
            if (!IsActiveWorkspace) {
                return;
            }
            var xml = Document.OuterXml.Replace("\\", "\\\\").Replace("'", "\\'");
            Script($"var ws = Blockly.getMainWorkspace(); ws.clear(); Blockly.Xml.domToWorkspace(Blockly.Xml.textToDom('{xml}'), ws);");
        }

        private T InEditor<T>(Func<T> edit) {
            LoadFromEditor();
            var result = edit();
            ShowInEditor();
            return result;
        }

        public string JS_RemoveBlock(VirtualBlock block, bool healStack) {
            return InEditor(() => XML_RemoveBlock(block, healStack, block.block.PrevSibling != null));
        }

        public void JS_AddBlockXml(string xml, VirtualBlock previous, VirtualBlockWorkspace source) {
            InEditor(() => { XML_AddBlockXml(xml, previous, true, source); return 0; });
        }

        public void JS_AddInputBlockXml(string xml, VirtualBlock parent, string inputName, VirtualBlockWorkspace source) {
            InEditor(() => { XML_AddInputBlockXml(xml, parent, inputName, source); return 0; });
        }

        public VirtualBlock JS_CreateAndAddNewInputBlock(VirtualBlock parent, string inputName, string jsBlockName, bool deleteExisting) {
            return InEditor(() => XML_CreateAndAddNewInputBlock(parent, inputName, jsBlockName, deleteExisting));
        }

        public string JS_GetField(VirtualBlock block, string fieldName) {
            return Script($"return Blockly.getMainWorkspace().getBlockById('{block.block.Id}').getFieldValue('{fieldName}');");
        }

        public void JS_SetField(VirtualBlock block, string fieldName, string value) {
            InEditor(() => { XML_SetField(block, fieldName, value); return 0; });
        }

        public void JS_SetVariableNameField(VirtualBlock block, string fieldName, string newVarName) {
            JS_SetField(block, fieldName, newVarName);
        }

        public void JS_ReAttachBlock(VirtualBlock block, VirtualBlock newPrevious) {
            InEditor(() => { XML_AddBlockXml(XML_RemoveBlock(block, true, true), newPrevious, true, this); return 0; });
        }

        public void JS_ReAttachInputBlock(VirtualBlock block, VirtualBlock newParent, string inputName) {
            InEditor(() => { XML_AddInputBlockXml(XML_RemoveBlock(block, false, false), newParent, inputName, this); return 0; });
        }

        #endregion
    }
}
