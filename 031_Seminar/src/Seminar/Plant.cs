/*
 * Plant tile that eaters remove by eating.
 */
using System;
using Dabrorius.MonoPunk;

namespace Seminar
{
	public class Plant : Entity
	{
		public Plant (float x = 0, float y = 0)
			:base(x, y)
		{
			Graphic = new Image (Engine.EmbeddFile("tree.png"));
			setHitbox (16, 16);
			Type = "plant";
		}

		public override void Added ()
		{
			// While another plant overlaps it, the plant steps one cell right, wrapping to the
			// next row and then back to the top, so overlapping clump cells spread into free
			// cells.
			while (Collide ("plant", X, Y) != null) {
				X += Config.CELL_SIZE;
				if (X >= EaterWorld.worldSize.X) {
					X = 0;
					Y += Config.CELL_SIZE;
				}
				if (Y >= EaterWorld.worldSize.Y) {
					Y = 0;
				}
			}
		}

		public void Eat() {
			MP.CurrentWorld.Remove (this);
		}

	}
}
