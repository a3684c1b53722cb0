/*
 * Once Cocoa finishes launching, creates a 720×720 game engine, matching the 30-cell world of
 * 24-pixel cells, installs EaterWorld as the current world and runs the game.
 */
using System;

using MonoMac.Foundation;
using MonoMac.AppKit;

using Dabrorius.MonoPunk;

using Seminar;

namespace TestGame
{
	[Register ("AppDelegate")]
	public partial class AppDelegate : NSApplicationDelegate
	{
		MainWindowController mainWindowController;

		public AppDelegate ()
		{
		}

		public override void FinishedLaunching (NSObject notification)
		{
			Console.WriteLine ("Game is starting");

			var game = new Engine(720, 720);
			// Frames are not locked to a fixed rate; EaterWorld paces turns with its own timer.
			game.IsFixedTimeStep = false;
			MP.CurrentWorld = new EaterWorld();
			game.Run ();
		}

		public override bool ApplicationShouldTerminateAfterLastWindowClosed (NSApplication sender)
		{
			return true;
		}
	}
}
