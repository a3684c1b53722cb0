/*
 * Shared simulation constants: grid size in cells, cell size in pixels, population and batch
 * sizes, turn limits and plant clump counts.
 */
namespace Seminar
{
	public static class Config
	{
		public const int GRID_WIDTH = 30;
		public const int GRID_HEIGHT = 30;

		public const int CELL_SIZE = 24;
		public const int STEP_SIZE = CELL_SIZE;
		public const int ANGLE_STEP = 90;

		public const int POPULATION_SIZE = 60;
		public const int ENTITIES_PER_WORLD = 10;
		public const int KEEP_BEST = 20;

		public const int MAX_TURNS = 500;
		public const int TURNS_TO_STARVE = 50;

		public const int BIG_CLUMPS = 10;
		public const int MEDIUM_CLUMPS = 25;
		public const int SMALL_CLUMPS = 35;

		/// <summary>
		/// Every member of the first population is cloned from this instance, so its type picks
		/// which eater kind evolves.
		/// </summary>
		public static Eater PROTOTYPE = new SimpleEater ();
	}
}
