/*
 * Holds the named mouse button combinations and reports which of them are currently held.
 */
using System.Collections.Generic;
using System.Linq;

namespace SandboxLib.Input.Mouse
{
    public class MouseBindings
    {
        public MouseBindCollection Actions;

        public MouseBindings()
        {            
            // Only Primary (left) and Secondary (right) are bound by default; "Middle" has no bind
            // unless one is added to Actions.
            Actions = new MouseBindCollection()
            {
                new MouseBind()
                {
                    Name = "Primary",
                    buttonCombo = new MouseButton[] { MouseButton.Left }
                },
                new MouseBind()
                {
                    Name = "Secondary",
                    buttonCombo = new MouseButton[] {MouseButton.Right }
                }
            };
        }

        /// <summary>
        /// Appends without clearing, so the caller must empty the list first; a bind with an empty
        /// buttonCombo counts as down, since All is true for an empty sequence.
        /// </summary>
        public void GetDownActions(Mouse mouse, ref List<MouseBind> listToPopulate)
        {
            foreach (MouseBind action in Actions)
            {
                if (action.buttonCombo.All(button => mouse.ButtonDown(button)))
                    listToPopulate.Add(action);
            }
        }
    }
}
