using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace SandboxLib.Utils
{
    /// <summary>
    /// Sequence is an animation state.  It determines which frame should be used based on how many update cycles it
    /// has gone through.
    /// </summary>
    [Serializable]
    public abstract class Sequence
    {
        /// <summary>
        /// Delegates are not serialized, so call Restore after deserializing, before the next
        /// Update.
        /// </summary>
        [NonSerialized()]
        protected Action[] phases;
        protected int phaseIndex;
        public bool Enabled { get; set; }
        
        public Sequence()
        {
            Enabled = true;

            // Called from the base constructor, so the derived constructor bodies have not run yet
            // when RegisterPhases executes.
            phases = RegisterPhases();
        }

        protected abstract Action[] RegisterPhases();

        /// <summary>
        /// Re-instantiates phases.  Use this method if you need to stop using a Sequence, serialize it and store it away,
        /// then retrieve it later.  Calling this method after you retrieve it will re-instantiate the phases so that the methods
        /// aren't null.
        /// </summary>
        public virtual void Restore()
        {
            phases = RegisterPhases();
        }

        protected void NextPhase()
        {
            phaseIndex++;
        }

        protected void PrevPhase()
        {
            phaseIndex--;
        }

        public void ResetPhaseIndex()
        {
            phaseIndex = 0;
        }

        /// <summary>
        /// phaseIndex has no bounds; stepping past either end makes the next Update throw
        /// IndexOutOfRangeException.
        /// </summary>
        public void Update()
        {
            if (Enabled)
                phases[phaseIndex]();
        }
    }
}
