using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Sandbox.Visualisation
{
    /// <summary>
    /// A focus point of a watched method. Disposing it ends its visuals unless they are maintained.
    /// </summary>
    public class MethodVisualisationPoint : System.IDisposable
    {
        public Color Colour { get; set; }

        public string Description { get; set; }

        public bool AlwaysContinue { get; set; }

        public bool MaintainVisuals { get; set; }

        public List<Global.VisualisationItem> Items { get; set; }

        /// <summary>
        /// Items starts empty rather than null, so points can take items without a null check.
        /// </summary>
        public MethodVisualisationPoint()
        {
            Items = new List<Global.VisualisationItem>();
        }

        public void Dispose()
        {
            if (!MaintainVisuals)
            {
                Items.ForEach(item => item.IsComplete = true);
            }
        }
    }
}
