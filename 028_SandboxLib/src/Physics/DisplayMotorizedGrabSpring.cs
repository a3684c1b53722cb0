/*
 * Draws a red line from the grab spring's goal position to its grabbed position, and shows it only
 * while the spring is updating.
 */
using BEPUphysics.PositionUpdating;
using BEPUphysicsDrawer.Lines;
using Microsoft.Xna.Framework;

namespace SandboxLib.Physics
{
	public class DisplayMotorizedGrabSpring : LineDisplayObject<MotorizedGrabSpring>
	{
		private readonly Line error;

		public DisplayMotorizedGrabSpring(MotorizedGrabSpring constraint, LineDrawer drawer)
			: base(drawer, constraint)
		{
			this.error = new Line(Color.Red, Color.Red, drawer);

			this.myLines.Add(error);
		}

		public override bool IsActive
		{
			get
			{
				return this.LineObject.IsUpdating;
			}
		}

		public override void Update()
		{
			// The line's length is the spring's positional error, so it shrinks to a point once
			// the grabbed point reaches the goal.
			this.error.PositionA = LineObject.GoalPosition;
			this.error.PositionB = LineObject.GrabbedPosition;
		}
	}
}
