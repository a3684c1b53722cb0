/*
 * A grid row for one animation name, whose selection state is written into the export settings of
 * the item currently open in ExportModelPanel.
 */
using Eto.Forms;
using System.Collections.Generic;

namespace CodeModel.Editor.Desktop.Forms
{
    public class SelectableAnimation : GridItem
    {
        public string Name { get; set; }

        private bool selected;
        public bool Selected
        {
            get
            {
                return selected;
            }
            set
            {
                // Each change removes or adds the name in the deselected list and saves at once.
                // The constructor sets the field directly, so building rows triggers no save.
                selected = value;
                var item = ExportModelPanel.Instance.currentItem;
                if (value)
                    item.ExportInfo.DeselectedAnimationNames.Remove(Name);
                else
                    item.ExportInfo.DeselectedAnimationNames.Add(Name);
                item.Save(true);
            }
        }
        public SelectableAnimation(string Name, bool Selected)
        {
            this.Name = Name;
            this.selected = Selected;
        }
    }
}
