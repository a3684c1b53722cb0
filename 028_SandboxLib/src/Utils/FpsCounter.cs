#if !SILVERLIGHT

using System;

namespace SandboxLib.Utils
{
	public class FpsCounter
	{
		private int frameCount;
		private long elapsedTicks;
		public int Count;
		public string CountStr;

		/// <summary>
		/// Needs to be updated each frame. Automatically calculates fps by counting number of calls
		/// to this function during a 1 second period.
		/// </summary>
		//returns true if fps just updated, note that fps has not necessarily changed tho.
		public bool Update(long ticks)
		{
			frameCount++;
			elapsedTicks += ticks;

			if ( elapsedTicks >= TimeSpan.TicksPerSecond )
			{
				Count = frameCount;
				CountStr = frameCount.ToString ();
				frameCount = 0;
				elapsedTicks = 0;
				return true;
			}
			return false;
		}
	}
}

#endif
