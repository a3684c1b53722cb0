/*
 * Holds named groups of visuals that stay on screen across steps. Each group is keyed by an
 * arbitrary EnumMember object, which VisualisationCore matches with Equals.
 */
using System;
using System.Collections.Generic;

namespace Sandbox.Visualisation.ViewModels
{
    public class PersistingVisualisation
    {
        public object EnumMember { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// AddPersistantVisual fills this list; GetActivePersistantVisuals yields its items only
        /// while IsEnabled is true.
        /// </summary>
        public List<PersistingVisualisationMember> Visuals = new List<PersistingVisualisationMember>();

        // For display purposes - mimicks VMVisualisationPoint/MethodVisualisationPoint.
        public bool IsActive { get; set; }

        // For on/off purposes - mimicks MethodVisualisationOptions.
        public bool IsEnabled { get; set; }
    }

    public class PersistingVisualisationMember
    {
        public object Visual;
        /// <summary>
        /// RemovePersistantVisualFor uses this as the key to drop every visual tied to one object.
        /// </summary>
        public object ObjectBeingRepresented;
        public Action OptionalUpdateFunc;
    }
}
