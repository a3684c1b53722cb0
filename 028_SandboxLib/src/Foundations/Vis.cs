using System;
using Sandbox.Visualisation;
using Sandbox.Visualisation.Global;
using SandboxLib.Render;

namespace SandboxLib.Foundations
{
    /// <summary>
    /// Methods are used in the context of a method to ensure the responsible Delegate is enabled and disabled when the context ends
    /// and to determine when the system should pause execution to render the intended action.
    /// </summary>
    public static class Vis
    {

        public static IMessageRenderer Renderer;

        /// <summary>
        /// Invokes the specified action in synchronicity with a thread animation
        /// by assigning itself to the VisualisationActions queue.
        /// </summary>
        /// <param name="action">The action to be visualised</param>
        [System.Diagnostics.Conditional("DEBUG")]
        public static void Invoke(Action action, MethodVisualisationPoint visPoint)
        {
            if (VisualisationCore.On)
            {
                var visItem = new VisualisationItem { VisAction = action };
                Atom.VisualisationActions.Enqueue(visItem);
                // The item is also tracked on the point so WaitThenClear and Clear can mark it
                // complete later.
                visPoint.Items.Add(visItem);

                if (visPoint.AlwaysContinue == false)
                {
                    Atom.VisualiserAnimationInProcess = true;
                    Atom.VisualiserAnimationInProcess = false;
                }

                // If MaintainVisuals is off the item is complete at once, and DrawVisualisations
                // dequeues or skips it instead of drawing it.
                if(visPoint.MaintainVisuals == false)
                {
                    visItem.IsComplete = true;
                }
            }
        }

        [System.Diagnostics.Conditional("DEBUG")]
        public static void Wait(MethodVisualisationPoint visPoint)
        {
            if (VisualisationCore.On)
            {
                Atom.VisualiserAnimationInProcess = true;
                Atom.VisualiserAnimationInProcess = false;
            }
        }

        /// <summary>
        /// Marks every item recorded on this point complete, so they are removed from drawing.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public static void WaitThenClear(MethodVisualisationPoint visPoint)
        {
            if (VisualisationCore.On)
            {
                Atom.VisualiserAnimationInProcess = true;

                foreach (var item in visPoint.Items)
                {
                    item.IsComplete = true;
                }

                Atom.VisualiserAnimationInProcess = false;
            }
        }

        [System.Diagnostics.Conditional("DEBUG")]
        public static void Clear(MethodVisualisationPoint visPoint)
        {
            // Null is allowed here, unlike Invoke, Wait and WaitThenClear.
            if (visPoint != null)
            {
                foreach (var item in visPoint.Items)
                {
                    item.IsComplete = true;
                }
            }
        }

        [System.Diagnostics.Conditional("DEBUG")]
        public static void TurnOn()
        {
        }

        [System.Diagnostics.Conditional("DEBUG")]
        public static void TurnOff()
        {
        }
    }
}
