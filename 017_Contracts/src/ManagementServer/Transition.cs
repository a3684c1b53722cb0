/*
 * Says when an update takes effect, Immediate or Scheduled, with an optional time that may be
 * null.
 */
using System;

namespace Contracts.ManagementServer
{
    public class Transition
    {
        public readonly DateTime? TransitionTime;
        public readonly TransitionType Type;

        public Transition(TransitionType type, DateTime? transitionTime)
        {
            Type = type;
            TransitionTime = transitionTime;
        }
    }

    public enum TransitionType
    {
        Immediate,
        Scheduled
    }
}
