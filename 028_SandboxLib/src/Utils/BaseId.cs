/*
 * Numbers each object of a derived class by its concrete runtime type, so each subclass counts 0,
 * 1, 2… on its own in one shared static map.
 */
using System;
using System.Collections.Generic;

namespace SandboxLib.Utils
{
	[Serializable]
    public abstract class BaseId
    {
        public int ID;

        public static Dictionary<Type, int> NextIds = new Dictionary<Type, int>();

        public BaseId()
        {
            var t = GetType();

            // TryGetValue writes the stored next ID straight into ID; the stored count then moves
            // up by one for the following object.
            if (NextIds.TryGetValue(t, out ID))
            {
                NextIds[t] += 1;
                return;
            }
            else
            {
                ID = 0;
                NextIds.Add(t, 1);
            }
        }

        public override string ToString()
        {
            return string.Format("{0}, ID: {1}", base.ToString(), ID);
        }
    }
}
