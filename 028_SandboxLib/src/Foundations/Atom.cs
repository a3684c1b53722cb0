using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;
using Microsoft.Xna.Framework;
using Sandbox.Visualisation;
using Sandbox.Visualisation.Global;
using SandboxLib.Render;
using SandboxLib.Shapes._3D;

namespace SandboxLib.Foundations
{
    /// <summary>
    /// Static shared state for the visualiser: the queued visual actions, tweak callbacks, frame
    /// timing and a shared RNG.
    /// </summary>
    public class Atom
    {
        public static ConcurrentQueue<VisualisationItem> VisualisationActions = new ConcurrentQueue<VisualisationItem>();
        public static List<Action> TweakUpdateActions = new List<Action>();

        /// <summary>
        /// Draws the queued visual actions, then the persistent visuals.
        /// </summary>
        public static void DrawVisualisations(IMessageRenderer renderer)
        {
            VisualisationItem visItemToRemove;
            // Only completed items at the front are dequeued. A completed item behind an
            // incomplete one stays queued and is skipped by the loop below.
            while (VisualisationActions.TryPeek(out visItemToRemove) && visItemToRemove.IsComplete)
            {
                VisualisationActions.TryDequeue(out visItemToRemove);
            }
            foreach (var visAction in VisualisationActions)
            {
                if (visAction.IsComplete) continue;
                visAction.VisAction();
            }

            //Visualise any visuals specifically provided by the Vis Table
            renderer.Render(0, r =>
            {
                r.ShaderGlobal_Alpha = 1.0f;
                var visuals = VisualisationCore.GetActivePersistantVisuals();
                foreach (var item in visuals)
                {
                    //Render item values to specified variables like text and bars
                    item.OptionalUpdateFunc?.Invoke();
                    (item.Visual as Control3D).RenderWithStates(r);
                }
            });
        }

        public const int RenderWidth = 1768;
        public const int RenderHeight = 992;

        /// <summary>
        /// Used by visualisable methods to determine if the method actions should be visualised.
        /// Avoids causing threading deadlocks.
        /// </summary>
        public static volatile bool VisualiserAnimationInProcess;

        /// <summary>A singular object used for locking UpdateRender queing to avoid multi-threaded issues</summary>
        public static object UpdateRenderLock;

        public static GameTime ElapsedGameTime;
        public static TimeSpan Elapsed;
        public static float ElapsedSecs;

        public Atom()
        {

        }

        /// <summary>
        /// Update Tweaks is called by the game before every frame draw call.
        /// This allows Tweak extensions to update its tweaks.
        /// </summary>
        public static void UpdateTweaks()
        {
            try
            {
                foreach (var action in TweakUpdateActions)
                {
                    action.Invoke();
                }
            }
            catch (Exception ex)
            {

            }
        }

        public static Random RNG = new Random();
    }
}
