using Eto.Forms;

namespace CodeModel.Editor.Desktop.Forms
{
    /// <summary>
    /// Members the editor's forms use that Eto.Forms 2.13 has under other forms.
    /// </summary>
    static class EtoMembers
    {
        extension(DropDown dropDown)
        {
            /// <summary>
            /// Eto.Forms 2.13 sizes a drop-down's list itself: the height asked for is kept on the
            /// control only.
            /// </summary>
            public int MaxDropDownHeight
            {
                get => dropDown.Properties.Get<int>("MaxDropDownHeight");
                set => dropDown.Properties.Set("MaxDropDownHeight", value);
            }
        }

        extension(Splitter splitter)
        {
            /// <summary>
            /// With the second panel fixed, the splitter's relative position is that panel's size.
            /// </summary>
            public void SetPanel2Height(int height)
            {
                splitter.RelativePosition = height;
            }
        }

        extension(ContextMenu menu)
        {
            /// <summary>
            /// Between the menu's Opening and Closed; followed from the first time it is asked.
            /// </summary>
            public bool IsOpen
            {
                get
                {
                    if (!menu.Properties.ContainsKey("IsOpen"))
                    {
                        menu.Properties.Set("IsOpen", false);
                        menu.Opening += (sender, e) => menu.Properties.Set("IsOpen", true);
                        menu.Closed += (sender, e) => menu.Properties.Set("IsOpen", false);
                    }
                    return menu.Properties.Get<bool>("IsOpen");
                }
            }
        }
    }
}
