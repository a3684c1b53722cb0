/*
 * Runs the evolution loop on screen. Begin builds the first population from the configured
 * prototype and shows the first batch. Each timed step updates every entity once, and when the
 * turn limit is hit or no eater is left, the next batch of ten replaces the world along with
 * freshly placed plants. Once all batches have run, the population is bred into a new generation
 * and the cycle starts again from its first batch. The Up and Down keys change how long a step
 * lasts.
 */
using System;
using Dabrorius.MonoPunk;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;

namespace Seminar
{
	public class EaterWorld : World
	{
		private Generation generation;

		public double stepDuration = 0.1;
		public double stepCounter = 0;

		public EaterWorld () : base()
		{
			generation = new Generation (Config.POPULATION_SIZE);
		}
		int generationPointer = 0;
		int numberOfTurns = 0;

		public override void Begin ()
		{
			Backdrop background = new Backdrop (Engine.EmbeddFile("bg.png"), true, true);
			AddGraphic (background, 0, 0, 0);
			generation.generateInitial (Config.PROTOTYPE);
			addNextBatch ();
		}

		private void reGeneratePlants() {
			Backdrop background = new Backdrop (Engine.EmbeddFile("bg.png"), true, true);
			AddGraphic (background, 0, 0, 0);
			
			for (int i = 0; i < Config.BIG_CLUMPS; ++i) {
				addPlantsClump (4);
			}
			for (int i = 0; i < Config.MEDIUM_CLUMPS; ++i) {
				addPlantsClump (3);
			}
			for (int i = 0; i < Config.SMALL_CLUMPS; ++i) {
				addPlantsClump (2);
			}
		}
	
		private void addNextBatch() {
			// After 60 members in batches of 10, which is six batches, the population is bred;
			// generateNewGeneration then calls back here with the pointer at 0 to show the first
			// batch.
			if (generationPointer >= Config.POPULATION_SIZE) {
				generationPointer = 0;
                generateNewGeneration(Config.POPULATION_SIZE);
				return;
            }
			RemoveAll ();
			reGeneratePlants ();
            for (int i = 0; i < Config.ENTITIES_PER_WORLD; ++i) {
				int nextPointer = generationPointer + i;
                // Only members whose Fitness is 1, meaning no plants eaten yet, are added; the
                // bounds check stops a batch running past the end of the population.
                if (nextPointer < Config.POPULATION_SIZE && generation.generation [nextPointer].Fitness == 1) {
                    Add (generation.generation [nextPointer]);
                }                
            }
            generationPointer += Config.ENTITIES_PER_WORLD;
        }

		private void generateNewGeneration(int numberOfChildren) {
			RemoveAll ();
            generation.newGeneration(Config.POPULATION_SIZE);
			addNextBatch ();
		}

		private void addPlantsClump(int size) {
			// The clump origin is chosen so the clump fits; for size 4 it comes from Rand(27), so
			// an origin of 26 puts the last column at 29.
			int xx = MP.Rand (Config.GRID_WIDTH - size + 1);
			int yy = MP.Rand (Config.GRID_HEIGHT - size + 1);
			for (int i = 0; i < size; ++i) {
				for (int j = 0; j < size; ++j) {
					Plant plant = new Plant ((xx + i) * Config.CELL_SIZE, (yy + j) * Config.CELL_SIZE);
					Add (plant);
				}
			}
		}

		public override void Update ()
		{
			checkWorldSpeedChange ();
			stepCounter += MP.Elapsed;
			// Entities update only here, once per step, so stepDuration sets the simulation speed
			// apart from the frame rate.
			if (stepCounter > stepDuration) {
				numberOfTurns++;
				stepCounter = 0;
				bool turnLimitReached = numberOfTurns >= Config.MAX_TURNS;
				bool noEatersLeft = TypeCount ("eater") == 0;
				if (turnLimitReached || noEatersLeft) {
					numberOfTurns = 0;
					addNextBatch();
				}
				base.Update ();
			}
		}

		public static Vector2 worldSize {
			get {
				return new Vector2 (
					Config.GRID_WIDTH * Config.CELL_SIZE,
					Config.GRID_HEIGHT * Config.CELL_SIZE);
			}
		}

		private void checkWorldSpeedChange()
		{
			// Up halves the step while it is above 0.01 seconds; Down doubles it with no upper
			// limit.
			if (Input.Pressed (Keys.Up) && stepDuration > 0.01) {
				Console.WriteLine ("Increasing speed +");
				stepDuration /= 2;
			}
			if (Input.Pressed (Keys.Down)) {
				Console.WriteLine ("Decreasing speed -");
				stepDuration *= 2; 
			}
		}
	}
}
