/*
 * Base agent of the simulation. It is an entity on a 24-pixel grid that faces one of four
 * directions, senses the cell in front or behind, moves, eats plants it lands on and starves if it
 * goes too long without food. Each Update calls the overridable Act, where subclasses read the
 * sensors and call the turn and move helpers, and then checks for a plant under the eater. Fitness
 * counts plants eaten and is reset each time the eater is added to a world. The genome members do
 * nothing here and are filled in by subclasses for breeding.
 */
using System;
using System.Collections.Generic;
using Dabrorius.MonoPunk;
using Microsoft.Xna.Framework;

namespace Seminar
{
	public class Eater : Entity
	{
		protected int plantsEaten;
		/// <summary>
		/// Facing in degrees, kept to 0, 90, 180 or 270 by the turn methods; setAnimation shows the
		/// down frame for 0 and the up frame for 180.
		/// </summary>
		protected int direction;
		protected int state;

		private int starveCounter;
		private int notAliveCounter;

		/// <summary>
		/// Plants eaten plus one, so fitness is at least 1 and every eater keeps a nonzero share in
		/// roulette-wheel selection.
		/// </summary>
		public int Fitness 
		{
			get {
				return plantsEaten + 1;
			}
		}

		private Spritemap spritemap;
		private bool alive;

		public Eater (float x = 0, float y = 0)
			:base(x, y)
		{
			state = 0;
			// A random multiple of 90; the turnRight at the end of the constructor then rotates it
			// once more and picks the matching frame.
			direction = MP.Rand(4) * 90;
			plantsEaten = 0;

			spritemap = new Spritemap (Engine.EmbeddFile ("monster.png"), 24, 24);
			spritemap.Add("down", new int[]{0}, 0, true);
			spritemap.Add("up", new int[]{1}, 0, true);
			spritemap.Add ("right", new int[]{2}, 0, true);
			spritemap.Add ("left", new int[]{3}, 0, true);
			spritemap.Add ("dead", new int[]{4}, 0, true);
			setAnimation ();

			notAliveCounter = 0;
			alive = true;
			Type = "eater";
			Graphic = spritemap;
			setHitbox (16, 16, 0, 0);
			turnRight ();
		}

		private void setAnimation() {
			if (direction == 180) {
				spritemap.Play ("up");
			}
			if (direction == 270) {
				spritemap.Play ("left");
			}
			if (direction == 0) {
				spritemap.Play ("down");
			}
			if (direction == 90) {
				spritemap.Play ("right");
			}
		}

		public virtual Eater Clone() {
			return new Eater();
		}
			
		public virtual Eater mate(Eater other) {
			//override
			return null;
		}

		public virtual int getGene(int position) {
			//override
			return 0;
		}

		public virtual void setGene(int position, int newValue) {
			//override
		}

		public virtual void randomGenotype() {
			//override
		}

		protected int typeInFront
		{
			get 
			{
				// Sensor codes, tested in this order: 3 outside the 720-pixel world, 2 another
				// eater, 1 a plant, 0 empty.
				if (forwardPositionSight.X >= EaterWorld.worldSize.X ||
				    forwardPositionSight.Y >= EaterWorld.worldSize.Y ||
					forwardPositionSight.X < 0 ||
					forwardPositionSight.Y < 0) {
					return 3;
				}
				if ((Collide ("eater", forwardPositionSight.X, forwardPositionSight.Y) != null)) 
				{
					return 2;
				}
				if ((Collide ("plant", forwardPositionSight.X, forwardPositionSight.Y) != null))
				{
					return 1;
				}
				return 0;
			}
		}

		protected int typeBehind {
			get 
			{
				if (backPositionSight.X >= EaterWorld.worldSize.X ||
					backPositionSight.Y >= EaterWorld.worldSize.Y ||
					backPositionSight.X < 0 ||
					backPositionSight.Y < 0) {
					return 3;
				}
				if ((Collide ("eater", backPositionSight.X, backPositionSight.Y) != null)) 
				{
					return 2;
				}
				if ((Collide ("plant", backPositionSight.X, backPositionSight.Y) != null))
				{
					return 1;
				}
				return 0;
			}
		}

		protected Vector2 forwardPosition {
			get
			{
				return relativePosition (0, 24);
			}
		}

		protected Vector2 forwardPositionSight {
			get {
				return relativePosition (0, 24);
			}
		}

		public void setRandomPosition() {
			X = 24 * MP.Rand (30);
			Y = 24 * MP.Rand (30);
		}

		public override void Added()
		{
			// Clears score and hunger each time the eater enters a world, so every batch run is
			// scored from zero.
			plantsEaten = 0;
			starveCounter = 0;
		}
		
		protected Vector2 backPosition {
			get {
				return relativePosition (0, -24);
			}
		}

		protected Vector2 backPositionSight {
			get {
				return relativePosition (0, -24);
			}
		}

		public void resetFitness() {
			plantsEaten = 0;
		}

		public override void Update()
		{
			if (!alive) {
				notAliveCounter++;
				// A dead eater stays on screen with its dead frame until more than 8 further
				// updates have passed, then removes itself.
				if (notAliveCounter > 8) {
					MP.CurrentWorld.Remove (this);
				}
				return;
			}

			starveCounter++;
			Act ();
			// Checked after Act, so a plant on the cell just moved onto is eaten in the same step.
			Plant p = Collide ("plant", X, Y) as Plant;
			if (p != null)
			{
				p.Eat();
				++plantsEaten;
				starveCounter = 0;
			}
			// More than 50 updates without eating kills the eater, and from then on it no longer
			// acts.
			if (starveCounter > 50) {
				alive = false;
				spritemap.Play ("dead");
			}
		}
		
		protected virtual void Act() {
			//override
		}

		protected void turnRight() 
		{
			direction = (direction + 90) % 360;
			setAnimation ();
		}

		protected void turnLeft() {
			// The C# remainder keeps the sign, so turning left from 0 gives -90, which the check
			// below turns into 270.
			direction = (direction - 90) % 360;
			if (direction < 0) {
				direction += 360;
			}
			setAnimation ();
		}

		protected void moveForward() {
			// Moves only into an empty or plant cell; an eater or the world edge (codes 2 and 3)
			// blocks the move.
			if (typeInFront < 2) {
				X = forwardPosition.X;
				Y = forwardPosition.Y;
			}
		}

		protected void moveBackward() {
			if (typeBehind < 2) {
				X = backPosition.X;
				Y = backPosition.Y;
			}
		}

		/// <summary>
		/// Rotates the offset by the facing angle and adds it to the position; at 180 degrees, (0,
		/// 24) becomes (0, -24), one cell up.
		/// </summary>
		protected Vector2 relativePosition (Vector2 point) {
			float angle_cos = (float)Math.Cos (MP.Degs2Rad (direction));
			float angle_sin = (float)Math.Sin (MP.Degs2Rad (direction));
			float xx = point.X * angle_cos - point.Y * angle_sin;
			float yx = point.X * angle_sin + point.Y * angle_cos;
			return new Vector2 (X + xx, Y + yx);
		}

		protected Vector2 relativePosition (float xPos, float yPos) {
			return relativePosition (new Vector2 (xPos, yPos));
		}

	}
}
