// Stand-in for MonoMac, the Cocoa (macOS) bindings (not served; Cocoa does not exist here). Objects
// hold no native handle; NSApplication.Main runs the delegate's launch, which is all the
// applications here do on the run loop. The status bar and user notifications keep their values
// and show nothing.
using System;
using System.Drawing;
using System.IO;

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

    public class NSBundle : NSObject
    {
        public static NSBundle MainBundle { get; } = new NSBundle();

        /// <summary>The bundle's Contents/Resources folder; here the program's folder.</summary>
        public string ResourcePath => AppDomain.CurrentDomain.BaseDirectory;
    }

    public class NSDate : NSObject
    {
        public DateTime Value { get; private set; }

        public static explicit operator NSDate(DateTime value) => new NSDate { Value = value };
    }

    public class NSUserNotification : NSObject
    {
        public const string NSUserNotificationDefaultSoundName = "DefaultSoundName";

        public string Title { get; set; }
        public string InformativeText { get; set; }
        public NSDate DeliveryDate { get; set; }
        public string SoundName { get; set; }
    }

    public class NSUserNotificationCenter : NSObject
    {
        public static NSUserNotificationCenter DefaultUserNotificationCenter { get; } = new NSUserNotificationCenter();

        public Func<NSUserNotificationCenter, NSUserNotification, bool> ShouldPresentNotification { get; set; }

        /// <summary>
        /// Nothing is delivered and ShouldPresentNotification is never called. Cocoa's notification
        /// center delivers the notification at its DeliveryDate.
        /// </summary>
        public void ScheduleNotification(NSUserNotification notification)
        {
        }
    }

    // Types named by the NSUrlProtocol event arguments (024_MonoMac/src/MonoMac/Foundation).
    public class NSUrlRequest : NSObject { }
    public class NSUrlResponse : NSObject { }
    public class NSCachedUrlResponse : NSObject { }
    public class NSData : NSObject { }
    public class NSError : NSObject { }
    public class NSUrlAuthenticationChallenge : NSObject { }
    public enum NSUrlCacheStoragePolicy { Allowed, AllowedInMemoryOnly, NotAllowed }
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

    public enum NSApplicationActivationPolicy { Regular, Accessory, Prohibited }

    public class NSApplication : NSObject
    {
        public static NSApplication SharedApplication { get; private set; }

        public NSApplicationDelegate Delegate { get; set; }

        public NSApplicationActivationPolicy ActivationPolicy { get; set; }

        public static void Init()
        {
            SharedApplication = SharedApplication ?? new NSApplication();
        }

        /// <summary>Launches the application: its delegate's FinishedLaunching runs it.</summary>
        public static void Main(string[] args)
        {
            // Main returns as soon as FinishedLaunching does, so any code after it runs right
            // away. Cocoa's NSApplication.Main instead runs the event loop and does not return
            // until the application ends.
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

    public class NSImage : NSObject
    {
        public SizeF Size { get; set; }

        public static NSImage FromStream(Stream stream)
        {
            using (stream)
            {
                // The stream's bytes are never read, so the image has a zero Size whatever the
                // stream holds. AppKit decodes the image data and takes the size from it.
                return new NSImage();
            }
        }
    }

    public class NSStatusItem : NSObject
    {
        public string Title { get; set; }
        public NSImage Image { get; set; }
        public bool HighlightMode { get; set; }
    }

    public class NSStatusBar : NSObject
    {
        public static NSStatusBar SystemStatusBar { get; } = new NSStatusBar();

        public NSStatusItem CreateStatusItem(float length) => new NSStatusItem();
    }
}
