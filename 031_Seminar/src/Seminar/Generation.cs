/*
 * Holds the population and breeds it. generateInitial fills it with randomly placed clones of a
 * prototype, each with a random genome. newGeneration sorts by fitness, logs the best and the
 * average, and keeps the top KEEP_BEST. The best eater is copied unchanged into the next
 * generation, and the rest is filled with children of roulette-picked parents.
 */
using System;
using System.Collections.Generic;
using Dabrorius.MonoPunk;

namespace Seminar
{
	public class Generation
	{

		int size;
		int generationNo = 0;
		public List<Eater> generation = new List<Eater> ();  

		public Generation (int size)
		{
			this.size = size;
		}

		public void generateInitial(Eater prototype) {
			for (int i = 0; i < size; ++i) {
				Eater eater = prototype.Clone();
				eater.setRandomPosition();
				eater.randomGenotype ();
				generation.Add (eater);
			}
		}

		public void newGeneration(int numberOfChildren) {
			generationNo++;
			Console.WriteLine("Generation " + generationNo);
			IComparer<Eater> comparer = new EatersComparer ();
			generation.Sort (comparer);
			Console.Write ("Best: ");
			Console.WriteLine(generation [0].Fitness);

			float totalFitness = 0;
			foreach (Eater eater in generation) {
				totalFitness += eater.Fitness;
			}
			totalFitness /= generation.Count;
			Console.Write ("Avg: ");
			Console.WriteLine (totalFitness);
			generation.RemoveRange (Config.KEEP_BEST, generation.Count - Config.KEEP_BEST);
			List<Eater> newGeneration = new List<Eater>();
			newGeneration.Add (generation [0]);

			for(int i = 0;i < numberOfChildren - 1;++i){
				Eater first = rouletteWheelPick ();
				Eater second = rouletteWheelPick ();
				Eater child = first.mate (second);
				newGeneration.Add (child);
				child.setRandomPosition ();
			}
			generation = newGeneration;
		}

		private Eater rouletteWheelPick() {
			int fitnessSum = 0;
			foreach(Eater eater in generation) {
				fitnessSum += eater.Fitness;
			}
			// Fitness-proportional pick: with fitnesses 3, 1 and 2 the sum is 6, so points 0 to 2
			// select the first eater, 3 the second and 4 to 5 the third.
			int point = MP.Rand (fitnessSum);
			int currentSum = 0;
			foreach(Eater eater in generation) {
				currentSum += eater.Fitness;
				if (point < currentSum) {
					return eater;
				}
			}
			return null;
		}
	}
}
