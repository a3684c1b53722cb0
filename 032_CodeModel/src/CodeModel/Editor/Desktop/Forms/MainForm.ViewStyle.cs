using System;
using CodeModel.Blockly;
using Eto.Forms;

namespace CodeModel.Editor.Desktop.Forms
{
    public partial class MainForm
    {
        /// <summary>
        /// The View drop-down: each word of the style's name turns on what the 3D view draws.
        /// Turning on textures or the UV map, or physics bodies, rebuilds the selected model with
        /// what they need.
        /// </summary>
        void ViewStyle_onSelectHandler(object sender, EventArgs e)
        {
            var style = ((ViewStyle)(sender as DropDown).SelectedIndex).ToString();
            var oldUVAvailable = BProject.UserSelection.UVIsAvailable;
            var oldPhysicsBodies = BProject.ShowPhysicsBodies;

            BProject.ShowTextured = style.StartsWith("Textured");
            BProject.ShowFillModel = style.StartsWith("Fill") || BProject.ShowTextured;
            BProject.ShowContours = style.Contains("Contours");
            BProject.ShowWireFrame = style.Contains("Wireframe");
            BProject.ShowPhysicsBodies = style.Contains("Physics_Bodies");
            BProject.ShowUVMap = style.StartsWith("UV_Map");

            if ((!oldUVAvailable && BProject.UserSelection.UVIsAvailable) || oldPhysicsBodies != BProject.ShowPhysicsBodies)
            {
                BProject.UserSelection.SetSelectedModelIsDirty();
            }
        }
    }
}
