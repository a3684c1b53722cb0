/*
 * Initialises AppKit, installs AppDelegate as the application delegate, then runs the Cocoa main
 * event loop.
 */
using System;
using MonoMac.AppKit;
using MonoMac.Foundation;
using TestGame;

namespace Microsoft.Xna.Samples.Draw2D
{
	class Program
	{
		static void Main(string[] args)
		{
			NSApplication.Init();
			
			using (var p = new NSAutoreleasePool())
			{
				NSApplication.SharedApplication.Delegate = new AppDelegate();
				NSApplication.Main(args);
			}
		}
	}
}
