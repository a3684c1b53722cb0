using System.Linq;
using CodeModel.Blockly;
using Eto.Drawing;
using Eto.Forms;

namespace CodeModel.Editor.Desktop.Forms
{
    /// <summary>
    /// The developer's view of the model: each workspace's root blocks as the master tree holds
    /// them when the window opens.
    /// </summary>
    public class DevTools : Form
    {
        readonly TextArea blocks = new TextArea { ReadOnly = true, Size = new Size(600, 400) };

        public DevTools()
        {
            Title = "Dev Tools";
            Content = new StackLayout { Padding = new Padding(10), Items = { new StackLayoutItem(blocks, true) } };
            var master = BProject.Instance?.Master;
            blocks.Text = master == null ? "" : string.Join("\n", master.Trees.Select((tree, i) => $"Workspace {i}:\n" + string.Join("\n", tree.RootBlocks.Select(b => "  " + b))));
        }
    }
}
