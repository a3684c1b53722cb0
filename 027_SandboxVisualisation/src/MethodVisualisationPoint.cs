using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Sandbox.Visualisation
{
    public class MethodVisualisationPoint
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
    }
}
