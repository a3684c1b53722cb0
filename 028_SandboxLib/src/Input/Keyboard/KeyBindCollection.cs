/*
 * Keeps KeyBind entries unique by Name and allows lookup by name.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;

namespace SandboxLib.Input.Keyboard
{
    public class KeyBindCollection : Collection<KeyBind>
    {
        /// <summary>
        /// Add and Insert both pass through here; a duplicate name throws NotSupportedException
        /// before anything is stored.
        /// </summary>
        protected override void InsertItem(int index, KeyBind item)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                if (Items[i].Name == item.Name)
                    throw new NotSupportedException("Name already in use.");
            }
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, KeyBind item)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                // The slot being replaced is excluded, so a bind can overwrite one with the same
                // name.
                if ((i != index) && Items[i].Name == item.Name)
                    throw new NotSupportedException("Name already in use.");
            }
            base.SetItem(index, item);
        }

        public KeyBind this[string name]
        {
            get
            {
                // First throws InvalidOperationException when no bind has that name.
                return Items.First(item => item.Name == name);
            }
        }
    }
}
