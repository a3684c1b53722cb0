/*
 * Names a combination of mouse buttons and stores such binds in a collection that rejects
 * duplicate names.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;

namespace SandboxLib.Input.Mouse
{
    public class MouseBind
    {
        /// <summary>
        /// Event code finds a bind by this name; EventNode compares it against "Primary",
        /// "Secondary" and "Middle".
        /// </summary>
        public string Name;
        /// <summary>
        /// Every listed button must be down for the bind to count as down.
        /// </summary>
        public MouseButton[] buttonCombo;

    }
    public class MouseBindCollection : Collection<MouseBind>
    {

        protected override void InsertItem(int index, MouseBind item)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                // A duplicate name throws NotSupportedException before anything is stored.
                if (Items[i].Name == item.Name)
                    throw new NotSupportedException("Name already in use.");
            }
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, MouseBind item)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                // The slot being replaced is skipped, so an item can be set over one with the same
                // name.
                if ((i != index) && Items[i].Name == item.Name)
                    throw new NotSupportedException("Name already in use.");
            }
            base.SetItem(index, item);
        }

        public MouseBind this[string name]
        {
            get
            {
                // Throws InvalidOperationException if no bind has the name.
                return Items.First(item => item.Name == name);
            }
        }
    }
}
