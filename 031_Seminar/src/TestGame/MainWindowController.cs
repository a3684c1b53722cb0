using System;
using MonoMac.Foundation;
using MonoMac.AppKit;

namespace TestGame
{
	[Register ("MainWindowController")]
	public partial class MainWindowController : NSWindowController
	{
		#region Constructors
		
		// Called when created from unmanaged code
		public MainWindowController (IntPtr handle) : base(handle)
		{
			// Each constructor path calls Initialize, so setup added there runs however the
			// controller is created.
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public MainWindowController (NSCoder coder) : base(coder)
		{
			Initialize ();
		}
		
		// Call to load from the XIB/NIB file
		public MainWindowController () : base ("MainWindow")
		{
			// Loads the nib named "MainWindow"; renaming that resource breaks this constructor.
			Initialize ();
		}
		
		// Shared initialization code
		void Initialize ()
		{
		}
		
		#endregion
		//strongly typed window accessor
		public new MainWindow Window {
			// Narrows the base window to MainWindow; the cast throws if the nib's window is of
			// another class.
			get {
				return (MainWindow)base.Window;
			}
		}
	}
}
