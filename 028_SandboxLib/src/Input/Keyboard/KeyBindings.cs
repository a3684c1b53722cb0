/*
 * Holds the default camera movement bindings, one key each. It reports which bindings are fully
 * held, based on the keyboard's current snapshot.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Input;

namespace SandboxLib.Input.Keyboard
{
    public class KeyBindings
    {
        public KeyBindCollection Actions;

        public KeyBindings()
        {
            Actions = new KeyBindCollection()
            {
                new KeyBind { Name = "CameraForward", KeyCombo = new[] { Keys.W } },
                new KeyBind { Name = "CameraBackward", KeyCombo = new[] { Keys.S } },
                new KeyBind { Name = "CameraLeftStrafe", KeyCombo = new[] { Keys.A } },
                new KeyBind { Name = "CameraRightStrafe", KeyCombo = new[] { Keys.D } },
                new KeyBind { Name = "CameraUpHover", KeyCombo = new[] { Keys.Q } },
                new KeyBind { Name = "CameraDownHover", KeyCombo = new[] { Keys.E } },
            };
        }

        public void GetDownActions(Keyboard keyboard, ref List<KeyBind> listToPopulate)
        {
            foreach (var action in Actions)
            {
                // A binding matches only if every key in its combo is down. An empty combo would
                // always match, because All is true on an empty sequence.
                if (action.KeyCombo.All(key => keyboard.curState.IsKeyDown(key)))
                    listToPopulate.Add(action);
            }
        }
    }
}
