/*
 * Keeps a debug-only registry of transform visualisations keyed by an arbitrary tag object, lets
 * the keyboard toggle and drive the selected one, and draws it with a position counter. Callers
 * add items with AddOrUpdate, call Update each frame with the keyboard, step through tags with
 * MoveNext or MovePrev, and call Render to draw. The selected entry is tracked by an index into
 * the dictionary's key sequence, shared by Update, Render and the step methods. Every public
 * method is marked Conditional("DEBUG"), so calls to them are dropped from builds compiled without
 * DEBUG.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using SandboxLib.Render._2D;
using SandboxLib.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using SandboxLib.Input.Keyboard;
using SandboxLib.Foundations;
using System.Diagnostics;

namespace SandboxLib.Render
{
    public static class TransformVisualisations
    {
        /// <summary>
        /// One visualisation per tag; each holds the items added under that tag.
        /// </summary>
        public static Dictionary<Object, TransformVisualisation> Visualisations = new Dictionary<Object, TransformVisualisation>();
        private static int selectedIndex = 0;
        public static bool Visible = false;

        [Conditional("DEBUG")]
        public static void Clear()
        {
            selectedIndex = 0;
            Visualisations.Clear();
        }

        [Conditional("DEBUG")]
        public static void AddOrUpdate(Object tag, String msg, TransformContainer[] transforms, Action<IMessageRenderer, Matrix[]> renderAction)
        {
            // A tag seen for the first time gets a new visualisation; later calls append to the
            // existing one, so items build up until Clear runs.
            TransformVisualisation vis;

            if (!Visualisations.TryGetValue(tag, out vis))
            {
                vis = new TransformVisualisation(tag);
                Visualisations.Add(tag, vis);
            }

            vis.items.Add(new TransformVisualisationItem(msg, transforms, renderAction));
        }

        [Conditional("DEBUG")]
        public static void Update(SandboxLib.Input.Keyboard.Keyboard keyb)
        {
            // V toggles visibility even while hidden, so this check has to come before the early
            // return.
            if (keyb.WasPressed(Keys.V))
                Visible = !Visible;

            if (!Visible)
                return;

            // A frame in which plus or minus was pressed skips the selected visualisation's
            // update.
            if (keyb.WasPressed(Keys.OemPlus) || keyb.WasPressed(Keys.OemMinus))
                return;

            if (Visualisations.Count > 0)
            {
                // The selected tag is looked up by position in the key sequence rather than stored
                // directly.
                Object obj = Visualisations.Keys.ElementAtOrDefault(selectedIndex);
                Visualisations[obj].Update(keyb);
            }
        }

        [Conditional("DEBUG")]
        public static void MoveNext()
        {
            var keys = Visualisations.Keys.ToList();
            if (keys.Count == 0)
                return;

            // Wraps around: with 3 tags, index 2 steps to 3, which resets to 0.
            selectedIndex++;
            if (selectedIndex >= keys.Count) selectedIndex = 0;
        }

        [Conditional("DEBUG")]
        public static void MovePrev()
        {
            var keys = Visualisations.Keys.ToList();
            if (keys.Count == 0)
                return;

            // Wraps the other way: with 3 tags, index 0 steps to -1, which becomes 2.
            selectedIndex--;
            if (selectedIndex < 0) selectedIndex = keys.Count - 1;
        }

        [Conditional("DEBUG")]
        public static void Render(IMessageRenderer r,SpriteFont font)
        {
            if (!Visible)
                return;

            if (Visualisations.Count == 0)
                return;

            Object obj = Visualisations.Keys.ElementAtOrDefault(selectedIndex);
            Visualisations[obj].Render(r, font);

            var spriteRenderer = DI.Import<SpriteRenderer>();
            // Draws a one-based counter such as "(2/5)" for index 1 of 5 tags, in black at (12,
            // 80).
            spriteRenderer.DrawSection(SpriteEffectState.Default,
                () => { spriteRenderer.Batch.DrawString(font, String.Format("({0}/{1})", selectedIndex + 1, Visualisations.Count), new Vector2(12, 80), Color.Black); });
        }
    }

    /// <summary>
    /// Holds one labelled set of transforms with the callback that draws them.
    /// </summary>
    public class TransformVisualisationItem
    {
        public readonly String msg;
        public readonly TransformContainer[] transforms;
        public readonly Action<IMessageRenderer, Matrix[]> renderAction;

        public TransformVisualisationItem(String msg, TransformContainer[] transforms, Action<IMessageRenderer, Matrix[]> renderAction)
        {
            this.msg = msg;
            this.transforms = transforms;
            this.renderAction = renderAction;
        }
    }
}
