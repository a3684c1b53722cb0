/*
 * Orders eaters by descending fitness, so sorting a list puts the best eater first.
 */
using System.Collections.Generic;

namespace Seminar
{
	public class EatersComparer : IComparer<Eater>
	{
		public EatersComparer ()
		{
		}

		public int Compare(Eater e1 , Eater e2) {
			if (e1.Fitness < e2.Fitness) {
				return 1;
			}
			if (e1.Fitness > e2.Fitness) {
				return -1;
			}
			return 0;
		}
	}
}
