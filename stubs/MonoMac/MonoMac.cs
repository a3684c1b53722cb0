// Stand-in for MonoMac, the Cocoa (macOS) bindings (not served; Cocoa does not exist here). Objects
// hold no native handle; NSApplication.Main runs the delegate's launch, which is all the
// applications here do on the run loop.
using System;

namespace MonoMac.Foundation
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterAttribute : Attribute
    {
        public RegisterAttribute(string name)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property)]
    public class ExportAttribute : Attribute
    {
        public ExportAttribute(string selector)
        {
        }
    }

    public class NSObject
    {
        public NSObject()
        {
        }

        public NSObject(IntPtr handle)
        {
        }
    }

    public class NSCoder : NSObject
    {
    }

    public class NSAutoreleasePool : NSObject, IDisposable
    {
        public void Dispose()
        {
        }
    }
}

namespace MonoMac.AppKit
{
    using MonoMac.Foundation;

    public class NSApplicationDelegate : NSObject
    {
        public virtual void FinishedLaunching(NSObject notification)
        {
        }

        public virtual bool ApplicationShouldTerminateAfterLastWindowClosed(NSApplication sender)
        {
            return false;
        }
    }

    public class NSApplication : NSObject
    {
        public static NSApplication SharedApplication { get; private set; }

        public NSApplicationDelegate Delegate { get; set; }

        public static void Init()
        {
            SharedApplication = SharedApplication ?? new NSApplication();
        }

        /// <summary>Launches the application: its delegate's FinishedLaunching runs it.</summary>
        public static void Main(string[] args)
        {
            SharedApplication.Delegate?.FinishedLaunching(null);
        }
    }

    public class NSWindow : NSObject
    {
        public NSWindow(IntPtr handle) : base(handle)
        {
        }

        public NSWindow(NSCoder coder)
        {
        }
    }

    public class NSWindowController : NSObject
    {
        public NSWindowController(IntPtr handle) : base(handle)
        {
        }

        public NSWindowController(NSCoder coder)
        {
        }

        public NSWindowController(string windowNibName)
        {
        }

        public NSWindow Window { get; protected set; }
    }
}
