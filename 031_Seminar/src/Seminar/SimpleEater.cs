/*
 * Finite-state eater whose genome is two 4×4 tables indexed by its current state and the sensor
 * code for the cell in front. One table gives the next state and the other the action: 0 forward,
 * 1 backward, 2 turn left, 3 turn right. Breeding reads and writes these through 32 flat gene
 * positions.
 */
using Dabrorius.MonoPunk;

namespace Seminar
{
	public class SimpleEater : Eater
	{
		public int[,] nextState = new int[4, 4];
		public int[,] nextAction = new int[4, 4];

		public SimpleEater (float x = 0, float y = 0)
			:base(x, y)
		{
		}
		protected override void Act() {
			int newState = nextState [state, typeInFront];
			int action = nextAction [state, typeInFront];
			if (action == 0) {
				moveForward ();
			}
			if (action == 1) {
				moveBackward ();
			}
			if (action == 2) {
				turnLeft ();
			}
			if (action == 3) {
				turnRight ();
			}
			state = newState;
		}

		public override void randomGenotype() {
			for (int i = 0;i < 4; i++) {
				for (int j = 0; j < 4; j++) {
					nextState[i, j] = MP.Rand (4);
					nextAction[i, j] = MP.Rand (4);
				}
			}
		}

		public override Eater Clone() {
			return new SimpleEater ();
		}

		public override int getGene(int position) {
			int result = 0;
			if (position < 16) {
				// Positions 0 to 15 address nextState row by row and 16 to 31 address nextAction;
				// for example, gene 21 becomes 5, which is nextAction[1, 1].
				int i = position / 4;
				int j = position % 4;
				result = nextState [i, j];
			} else {
				position -= 16;
				int i = position / 4;
				int j = position % 4;
				result = nextAction [i, j];
			}
			return result;
		}

		public override void setGene(int position, int newValue) {
			if (position < 16) {
				int i = position / 4;
				int j = position % 4;
				nextState[i, j] = newValue;
			} else {
				position -= 16;
				int i = position / 4;
				int j = position % 4;
				nextAction[i, j] = newValue;
			}
		}

		public override Eater mate(Eater other) {
			//random point
			SimpleEater child = new SimpleEater ();
			// Single-point crossover: genes below point come from this parent and the rest come
			// from other.
			int point = MP.Rand (32);
			for (int i = 0; i < 32; ++i) {
				if (i < point) {
					child.setGene (i, getGene (i));
				} else {
					child.setGene (i, other.getGene (i));
				}
			}
			return child;
		}
	}
}
