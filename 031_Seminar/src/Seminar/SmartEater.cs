/*
 * Finite-state eater that senses the cells in front, to its left and to its right, each coded 0 to
 * 3 as in Eater. Together with its own state of 0 to 3, these form one of 256 combinations, and
 * each combination holds a next state and an action in two flat tables. The genome is those tables
 * laid end to end as 512 genes, bred with two-point crossover.
 */
using Dabrorius.MonoPunk;
using Microsoft.Xna.Framework;

namespace Seminar
{
	public class SmartEater : Eater
	{
		private int geneSize = 512;

		public int[] nextState = new int[16 * 16];
		public int[] nextAction = new int[16 * 16];

		public SmartEater (float x = 0, float y = 0)
			:base(x, y)
		{
		}

		protected override void Act() {
			int newState = getNextState (state, typeInFront, typeInPosition (leftPosition), typeInPosition (rightPosition));
			int action = getNextAction (state, typeInFront, typeInPosition (leftPosition), typeInPosition (rightPosition));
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

		private int getNextState(int state, int front, int left, int right) {
			// Base-4 index state + 4·front + 16·left + 64·right; state 2, front 1, left 0 and
			// right 3 give 2 + 4 + 0 + 192 = 198.
			return nextState [state + 4 * (front + 4 * (left + 4 * right))];
		}
		private int getNextAction(int state, int front, int left, int right) {
			return nextAction [state + 4 * (front + 4 * (left + 4 * right))];
		}

		public override void randomGenotype() {
			for (int i = 0;i < 256; ++i) {
				nextAction [i] = MP.Rand (4);
				nextState[i] = MP.Rand (4);
			}
		}

		public override Eater Clone() {
			return new SmartEater ();
		}

		/// <summary>
		/// Uses the same codes and test order as typeInFront: 3 outside the world, 2 eater, 1
		/// plant, 0 empty.
		/// </summary>
		protected int typeInPosition(Vector2 lookupPosition)
		{
			if (lookupPosition.X >= EaterWorld.worldSize.X ||
				lookupPosition.Y >= EaterWorld.worldSize.Y ||
				lookupPosition.X < 0 ||
				lookupPosition.Y < 0)
			{
				return 3;
			}
			if ((Collide ("eater", lookupPosition.X, lookupPosition.Y) != null))
			{
				return 2;
			}
			if ((Collide ("plant", lookupPosition.X, lookupPosition.Y) != null))
			{
				return 1;
			}
			return 0;
		}

		protected Vector2 leftPosition {
			get {
				// One cell sideways, rotated by the facing angle like the front and back offsets.
				return relativePosition (-Config.CELL_SIZE, 0);
			}
		}

		protected Vector2 rightPosition {
			get {
				return relativePosition (Config.CELL_SIZE, 0);
			}
		}

		public override int getGene(int position) {
			// Genes 0 to 255 are nextState and 256 to 511 are nextAction, each at the same
			// combination index.
			if (position >= 256) {
				position -= 256;
				return nextAction [position];
			}
			return nextState[position];
		}

		public override void setGene(int position, int newValue) {
			if (position >= 256) {
				position -= 256;
				nextAction [position] = newValue;
				return;
			}
			nextState [position] = newValue;
		}

		public override Eater mate(Eater other) {
			//random point
			SmartEater child = new SmartEater ();
			int point = MP.Rand (geneSize);
			// point2 is never below point, so the span from point to point2 inclusive comes from
			// other and every gene outside it comes from this parent.
			int point2 = point + MP.Rand (geneSize - point);

			for (int i = 0; i < geneSize; ++i) {
				if (i < point || i > point2) {
					child.setGene (i, getGene (i));
				} else {
					child.setGene (i, other.getGene (i));
				}
			}
			return child;
		}


	}
}
