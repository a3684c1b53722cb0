/*
 * Links the method aspect, the algorithm code being shown and the UI's VisModel through static
 * state. Push and Pop keep a stack of method options that follows the nesting of visualised calls.
 * On reads the flag of the top entry. Focus points are stored per method and keyed by description
 * plus colour. AskToContinue blocks its caller until the UI clears GameIsPaused. Solution must
 * hold every decorated method before the first Push, and model must be set before a switched-on
 * method is pushed. Calls to the DEBUG-conditional members are left out of builds compiled without
 * DEBUG.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Sandbox.Visualisation.FileSystem;
using Sandbox.Visualisation.ViewModels;

namespace Sandbox.Visualisation
{
    public static class VisualisationCore
    {
        /// <summary>
        /// Top entry is the innermost visualised method still running.
        /// </summary>
        internal static Stack<MethodVisualisationOptions> OnStack = new Stack<MethodVisualisationOptions>();
        public static VisModel model = null;

        public static VisualisationSolution Solution { get; set; } = null;

        public static bool On => OnStack.Count > 0 && OnStack.Peek().On;
        public static bool GameIsPaused => model?.GameIsPaused ?? false;
        public static object InspectedObject { get { return model.InspectedObject; } set { model.InspectedObject = value; } }


        [Conditional("DEBUG")]
        internal static void Push(MethodBase method)
        {
            // With no Solution nothing is pushed, and Pop returns early in that case too, so the
            // two stay balanced.
            if (Solution == null) return;

            var prefs = Solution.GetOptions(method);

            if (prefs == null)
            {
                throw new InvalidOperationException("Should know of all Algorithm Visualisations");
            }

            // Set on each entry, because Method is not loaded from the file.
            prefs.Method = method;
            OnStack.Push(prefs);
            
            // Show in the UI.
            if (prefs.On)
                model.RunningInstance = prefs;
        }

        [Conditional("DEBUG")]
        internal static void Pop()
        {
            if (Solution == null) return;

            if (OnStack.Count > 0)
            {
                try
                {
                    OnStack.Pop();

                    if (model != null)
                    {
                        // Example: A (on) calls B (off). Pushing B leaves A on show. Popping B
                        // finds A on top and switched on, so A is shown again. Popping A empties
                        // the stack and clears RunningInstance.
                        if (OnStack.Count == 0 || !(OnStack.Peek()?.On ?? false))
                            model.RunningInstance = null;
                        else
                            model.RunningInstance = OnStack.Peek();    
                    }
                }
                catch
                {

                }
            }
        }

        [Conditional("DEBUG")]
        public static void TurnOn()
        {
            if (OnStack.Count > 0)
            {
                // Only the innermost method is switched on; outer entries keep their own flags.
                OnStack.Peek().On = true;
                model.RunningInstance = OnStack.Peek();
            }
        }

        [Conditional("DEBUG")]
        public static void TurnOff()
        {
            if (OnStack.Count > 0)
            {
                // RunningInstance is not cleared here; it stays until the next Pop.
                OnStack.Peek().On = false;
            }
        }


        /// <summary>
        /// Not DEBUG-conditional, because a method that returns a value can't carry Conditional.
        /// Calls stay in every build, and the method returns null when there is no Solution or the
        /// stack is empty.
        /// </summary>
        internal static MethodVisualisationPoint AddOrUpdateFocusPoint(string desc, Color colour, bool alwaysContinue = false, bool maintainVisuals = false)
        {
            if (OnStack == null) return null;

            MethodVisualisationPoint visPoint = null;

            try
            {
                if (Solution == null || OnStack.Count == 0) return visPoint;

                foreach (var v in OnStack.Peek().VisPoints)
                {
                    // The match uses description and colour together. An existing point keeps the
                    // alwaysContinue and maintainVisuals values it was created with, and later
                    // arguments do not change them.
                    if (v.Description == desc && v.Colour == colour)
                    {
                        visPoint = v;
                        break;
                    }
                }

                if (visPoint == null)
                {
                    visPoint = new MethodVisualisationPoint
                    {
                        Description = desc,
                        Colour = colour,
                        AlwaysContinue = alwaysContinue,
                        MaintainVisuals = maintainVisuals
                    };

                    OnStack.Peek().VisPoints.Add(visPoint);
                }

                // If the visualisation is running, only interested if the current main point changes.
                if (OnStack.Peek().On && model.ActivePoint != visPoint)
                {
                    model.ActivePoint = visPoint;
                    model?.OnPropertyChanged("VisPoints");
                }
            }
            catch
            {

            }

            return visPoint;
        }


        [Conditional("DEBUG")]
        public static void ClearCurrentVisPoints()
        {
            if (Solution == null)
                return;

            // Precondition: a visualised method must be running, because Peek throws on an empty
            // stack.
            OnStack.Peek().VisPoints.Clear();

            if (model.ActivePoint != null)
            {
                model.ActivePoint = null;
                model?.OnPropertyChanged("VisPoints");
            }
        }

        [Conditional("DEBUG")]
        public static void AskToContinue(Action clearVisAction, bool canAutoContinue = true)
        {
            // Auto continue is off for some visualisatons - such as going off lots of visualisation points?.
            if (canAutoContinue && (model.ActivePoint?.AlwaysContinue ?? true))
            {
                if (!model.KeepVisOnScreen && clearVisAction != null) clearVisAction.Invoke();
                return;
            }

            model.GameIsPaused = true;

            // Blocks the calling thread, checking every 100 ms. Another thread, such as the UI,
            // must set GameIsPaused back to false, or this never returns.
            while (model.GameIsPaused)
            {
                var taskAwaiter = Task.Delay(100).GetAwaiter();
                taskAwaiter.GetResult();
            }

            if (!model.KeepVisOnScreen && clearVisAction != null) clearVisAction.Invoke();
        }

        public static bool PersistantVisualIsOn(object persistantVisEnumMember)
        {
            // First throws when no group matches the key, so each enum member passed here needs a
            // group in the model.
            return model.PersistingVisualisations.First(v => v.EnumMember.Equals(persistantVisEnumMember)).IsEnabled;
        }

        [Conditional("DEBUG")]
        public static void AddPersistantVisual(object persistantVisEnumMember, object objectBeingRepresented, object visual, Action optionalUpdateFunc = null)
        {
            // Allow for updating.
            model.PersistingVisualisations.First(v => v.EnumMember.Equals(persistantVisEnumMember))
                .Visuals.Add(new PersistingVisualisationMember
                {
                    Visual = visual,
                    ObjectBeingRepresented = objectBeingRepresented,
                    OptionalUpdateFunc = optionalUpdateFunc
                });
        }

        public static IEnumerable<PersistingVisualisationMember> GetActivePersistantVisuals()
        {
            if (model == null)
                yield break;

            // Lazy, so a group enabled or disabled partway through enumeration affects what is
            // yielded after that point.
            foreach (var item in model.PersistingVisualisations.Where(v => v.IsEnabled))
            {
                foreach (var visual in item.Visuals)
                {
                    yield return visual;
                }
            }
        }

        [Conditional("DEBUG")]
        public static void RemovePersistantVisualFor(object persistantVisEnumMember, object objectBeingRepresented)
        {
            // Allow for updating.
            model.PersistingVisualisations.First(v => v.EnumMember.Equals(persistantVisEnumMember))
                .Visuals.RemoveAll(v => v.ObjectBeingRepresented.Equals(objectBeingRepresented));
        }
    }
}
