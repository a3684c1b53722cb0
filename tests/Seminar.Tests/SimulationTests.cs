/*
 * Tests an evolutionary simulation of plant-eating creatures without opening a window. It steps a
 * world until a generation ends, checks how a new generation is bred from the fittest, and checks
 * how eaters are ranked. FedEater gives an eater a chosen number of eaten plants and a random
 * genotype, so its fitness is known in advance.
 */
using System;
using System.IO;
using System.Linq;
using Dabrorius.MonoPunk;
using Seminar;
using Xunit;

namespace Seminar.Tests
{
    public class SimulationTests
    {
        /// <summary>An eater that has already eaten a given number of plants.</summary>
        class FedEater : SimpleEater
        {
            /// <summary>
            /// The eaten count is set directly and then a random genotype is drawn.
            /// </summary>
            public FedEater(int eaten)
            {
                plantsEaten = eaten;
                randomGenotype();
            }
        }

        [Fact]
        public void WorldStepsEatersEatAndAGenerationEndsWithoutAWindow()
        {
            var log = new StringWriter();
            var console = Console.Out;
            // Console output is captured because the generation messages are the only sign that a
            // generation ended. The original writer is restored in finally.
            Console.SetOut(log);
            try
            {
                var world = new EaterWorld();
                // Setting CurrentWorld and then calling SwitchWorld makes this world the active
                // one before it is stepped by hand.
                MP.CurrentWorld = world;
                MP.SwitchWorld();
                var plantsAtStart = world.TypeCount("plant");
                Assert.Equal(Config.ENTITIES_PER_WORLD, world.TypeCount("eater"));
                var fewestPlants = plantsAtStart;

                // A fixed elapsed time of 1 makes every update advance the world by the same step.
                MP.Elapsed = 1;
                // The loop runs at most 6 × MAX_TURNS + 10 frames and stops as soon as "Generation
                // 1" has been logged.
                for (var frame = 0; frame < 6 * Config.MAX_TURNS + 10 && !log.ToString().Contains("Generation 1"); frame++)
                {
                    world.Update();
                    world.UpdateLists();
                    // The smallest plant count seen is kept, so any plant eaten during the run
                    // shows up even if the count changes again later.
                    fewestPlants = Math.Min(fewestPlants, world.TypeCount("plant"));
                }

                Assert.True(fewestPlants < plantsAtStart);
                Assert.Contains("Generation 1", log.ToString());
                Assert.Contains("Best: ", log.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public void NextGenerationKeepsTheBestAndBreedsTheRestFromTheBestParents()
        {
            var generation = new Generation(Config.POPULATION_SIZE);
            // Eater i has eaten i plants, so the last eater in the list is the fittest.
            generation.generation.AddRange(Enumerable.Range(0, Config.POPULATION_SIZE).Select(eaten => new FedEater(eaten)));
            // The last KEEP_BEST eaters are the ones with the most plants eaten, and only they may
            // be parents.
            var parents = generation.generation.Skip(Config.POPULATION_SIZE - Config.KEEP_BEST).ToList();
            var best = generation.generation.Last();

            generation.newGeneration(Config.POPULATION_SIZE);

            Assert.Equal(Config.POPULATION_SIZE, generation.generation.Count);
            // The best eater is carried over as the same object at index 0.
            Assert.Same(best, generation.generation[0]);
            foreach (var child in generation.generation.Skip(1))
                // Genes below a crossover point from one parent, the rest from the other.
                Assert.Contains(parents, first => parents.Any(second => Enumerable.Range(0, 33).Any(point =>
                    Enumerable.Range(0, 32).All(gene => child.getGene(gene) == (gene < point ? first : second).getGene(gene)))));
        }

        [Fact]
        public void ComparerPutsTheFittestFirst()
        {
            var eaters = new[] { new FedEater(2), new FedEater(9), new FedEater(0), new FedEater(9) }.ToList<Eater>();
            eaters.Sort(new EatersComparer());
            // Expected fitness is one more than the plants eaten: 9 gives 10, 2 gives 3 and 0
            // gives 1. Sorting puts the two tied 9s first.
            Assert.Equal(new[] { 10, 10, 3, 1 }, eaters.Select(e => e.Fitness));
        }
    }
}
