using System;
using MonoMac.Foundation;
using MonoMac.AppKit;

namespace TestGame
{
	[Register ("MainWindow")]
	public partial class MainWindow : NSWindow
	{
		#region Constructors

		// Called when created from unmanaged code
		public MainWindow(IntPtr handle) : base(handle)
		{
			// Both construction paths funnel into Initialize so per-window setup lives in one
			// place.
			Initialize();
		}
		
		// Called when created directly from a XIB file
		[Export("initWithCoder:")]
		public MainWindow(NSCoder coder) : base(coder)
		{
			Initialize();
		}
		
		// Shared initialization code
		void Initialize()
		{
		}
		
		#endregion
	}
}
