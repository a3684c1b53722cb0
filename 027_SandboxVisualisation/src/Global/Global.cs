/*
 * Gives short calls for marking a focus point in the running visualised method. Both Info
 * overloads forward to VisualisationCore.AddOrUpdateFocusPoint. The one-argument overload uses
 * white with both flags off.
 */
using Microsoft.Xna.Framework;
using System;

namespace Sandbox.Visualisation.Global
{
    public static class H
    {
        public static MethodVisualisationPoint Info(string desc, Color colour, bool alwaysContinue = false, bool maintainVisuals = false)
        {
            return VisualisationCore.AddOrUpdateFocusPoint(desc, colour, alwaysContinue, maintainVisuals);
        }

        public static MethodVisualisationPoint Info(string desc)
        {
            return Info(desc, Color.White);
        }
    }

    public class VisualisationItem
    {
        public bool IsComplete = false;
        public Action VisAction;
    }
}
