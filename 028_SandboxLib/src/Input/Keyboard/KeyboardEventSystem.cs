/*
 * Turns held key bindings into events for each frame. Update compares this frame's held bindings
 * with last frame's. It emits first-down for new ones, down for ones still held and first-up for
 * released ones. Keyboard.Update must run before this Update, because GetDownActions reads the
 * keyboard's current state. KeyEvents is cleared at the start of each Update, so consumers must
 * read it before the next one.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Input;

namespace SandboxLib.Input.Keyboard
{
    public class KeyboardEventSystem
    {
        public readonly KeyBindings Bindings;
        public readonly Keyboard Keyboard;

        public List<KeyBind> CurrentDownActions;
        public List<KeyBind> PreviousDownActions;

        public readonly List<KeyEvent> KeyEvents;

        public KeyboardEventSystem(Keyboard keyboard, KeyBindings bindings)
        {
            Keyboard = keyboard;
            Bindings = bindings;
            CurrentDownActions = new List<KeyBind>();
            PreviousDownActions = new List<KeyBind>();
            KeyEvents = new List<KeyEvent>();
        }

        public void Update()
        {
            KeyEvents.Clear();

            CurrentDownActions.Clear();
            Bindings.GetDownActions(Keyboard, ref CurrentDownActions);

            foreach (var action in CurrentDownActions)
            {
                // Bindings are matched with Equals. For example, if W is held over frames 1 and 2
                // and released in frame 3, the events are first-down, down, then first-up.
                int index = PreviousDownActions.FindIndex(a => a.Equals(action));

                if (index == -1)
                {
                    //Wasnt found in previous, this is the first time being pressed
                    KeyEvents.Add(new KeyEvent(KeyEventType.OnKeyFirstDown, action));
                }
                else
                {
                    //Is still down and was down previously
                    KeyEvents.Add(new KeyEvent(KeyEventType.OnKeyDown, action));
                    // Removing matches leaves only this frame's released bindings in
                    // PreviousDownActions for the loop below.
                    PreviousDownActions.RemoveAt(index);
                }
            }
            foreach (var action in PreviousDownActions)
            {
                KeyEvents.Add(new KeyEvent(KeyEventType.OnKeyFirstUp, action));
            }

            // Swapping makes this frame's held list the previous one for the next Update. The old
            // list is reused and cleared at the top of Update.
            var temp = PreviousDownActions;
            PreviousDownActions = CurrentDownActions;
            CurrentDownActions = temp;
        }
    }

    public class KeyEvent
    {
        public readonly KeyEventType Type;
        public readonly KeyBind KeyBind;
        /// <summary>
        /// This flag is never set here and is left for consumers to mark events they have dealt
        /// with.
        /// </summary>
        public bool Handled;
        public KeyEvent(KeyEventType type, KeyBind keyBind)
        {
            Type = type;
            this.KeyBind = keyBind;
        }
    }
}
