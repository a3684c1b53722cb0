/*
 * Wraps an Objective-C class registered as WebAddin so managed code can call four native methods:
 * list printers, open a label file, print, and render a label. Each method converts its C# string
 * arguments to native NSString handles and sends the matching selector. It then turns any returned
 * NSString handle back into a managed string and releases the native strings it created. Selector
 * and class handles are looked up once in static fields and shared by every instance.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;

using MonoMac.Foundation;
using MonoMac.ObjCRuntime;

namespace WebAddinDll{
	/// <summary>
	/// The true argument marks this type as a wrapper over an existing native class named WebAddin,
	/// not a class the runtime should create.
	/// </summary>
	[Register ("WebAddin", true)]
	public class WebAddin : NSObject {
		const string selGetPrinters = "getPrinters";
		const string selOpenLabelFile_ = "openLabelFile:";
		const string selPrintWithPrintParamsLabelXmlLabelSet_ = "printWith:printParams:labelXml:labelSet:";
		const string selRenderLabelLabelRenderParamsPrinterName_ = "renderLabel:labelRenderParams:printerName:";

		/// <summary>
		/// Resolved once when the type is initialized; each string must match its Export attribute
		/// exactly, or the message goes to a different selector.
		/// </summary>
		static readonly IntPtr selGetPrintersHandle = Selector.GetHandle ("getPrinters");
		static readonly IntPtr selOpenLabelFile_Handle = Selector.GetHandle ("openLabelFile:");
		static readonly IntPtr selPrintWithPrintParamsLabelXmlLabelSet_Handle = Selector.GetHandle ("printWith:printParams:labelXml:labelSet:");
		static readonly IntPtr selRenderLabelLabelRenderParamsPrinterName_Handle = Selector.GetHandle ("renderLabel:labelRenderParams:printerName:");

		/// <summary>
		/// Returned by ClassHandle so the base NSObject knows which native class these instances
		/// belong to.
		/// </summary>
		static readonly IntPtr class_ptr = Class.GetHandle ("WebAddin");

		public override IntPtr ClassHandle { get { return class_ptr; } }


		//
		// This constructor is provided so that the C# object might be constructed
		// against an existing Objective-C object that is being created as part of
		// the marshalling process. In that case, the Objective-C object has already
		// been allocated, and the C# object just sets the reference
		//
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		public WebAddin (NSObjectFlag t) : base (t)
		{
		}
		
		/// <summary>
		/// Wraps an already existing native object handle without sending init.
		/// </summary>
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		public WebAddin (IntPtr handle) : base (handle)
		{
		}

		//
		// This is the constructor that you need to call if you need to
		// create an empty object and then initialize its state
		// (either with values from your side, or by invoking a separate
		// Objective-C method).
		//
		[Export ("init")]
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		public WebAddin() : base(NSObjectFlag.Empty)
		{			
			// IsDirectBinding is true when the runtime type is exactly WebAddin. For a managed
			// subclass the message goes through SuperHandle so the native implementation runs
			// instead of re-entering the subclass's own exported override.
			if (IsDirectBinding) {
				// Handle takes whatever init returns, since init may hand back a different object
				// than the one allocated.
				Handle = Messaging.IntPtr_objc_msgSend (this.Handle, Selector.Init);
			} else {
				Handle = Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, Selector.Init);
			}
		}

		//
		// This constructor is provided so that a C# object can be constructed
		// using the Decoder that can decode the content that might be stored
		// with the object.
		//
		[Export ("initWithCoder:")]
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		public WebAddin (NSCoder coder) : base (NSObjectFlag.Empty)
		{
			if (IsDirectBinding) {
				// A null coder fails here on coder.Handle with a NullReferenceException, because
				// no argument check precedes it.
				Handle = Messaging.IntPtr_objc_msgSend_IntPtr (this.Handle, Selector.InitWithCoder, coder.Handle);
			} else {
				Handle = Messaging.IntPtr_objc_msgSendSuper_IntPtr (this.SuperHandle, Selector.InitWithCoder, coder.Handle);
			}
		}

		[Export ("getPrinters")]
		public virtual string GetPrinters ()
		{
			if (IsDirectBinding) {
				// FromHandle copies the returned native NSString into a managed string.
				return NSString.FromHandle (Messaging.IntPtr_objc_msgSend (this.Handle, selGetPrintersHandle));
			} else {
				return NSString.FromHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selGetPrintersHandle));
			}
		}

		[Export ("openLabelFile:")]
		public virtual string OpenLabelFile (string filename)
		{
			// Arguments are checked before any native string is allocated, so a null input leaves
			// nothing to release.
			if (filename == null)
				throw new ArgumentNullException ("filename");
			// This method owns the native NSString created here and releases it once the call
			// returns.
			IntPtr native_filename = NSString.CreateNative (filename);
			string result;
			if (IsDirectBinding) {
				result = NSString.FromHandle (Messaging.IntPtr_objc_msgSend_IntPtr (this.Handle, selOpenLabelFile_Handle, native_filename));
			} else {
				result = NSString.FromHandle (Messaging.IntPtr_objc_msgSendSuper_IntPtr (this.SuperHandle, selOpenLabelFile_Handle, native_filename));
			}
			// The result has already been copied into a managed string, so freeing the native
			// argument cannot affect it.
			NSString.ReleaseNative (native_filename);
			return result;
		}

		[Export ("printWith:printParams:labelXml:labelSet:")]
		public virtual void PrintWith (string printerName, string printParams, string labelXml, string labelSet)
		{
			if (printerName == null)
				throw new ArgumentNullException ("printerName");
			if (printParams == null)
				throw new ArgumentNullException ("printParams");
			if (labelXml == null)
				throw new ArgumentNullException ("labelXml");
			if (labelSet == null)
				throw new ArgumentNullException ("labelSet");
			// The four native strings follow the parameter order, which matches the argument order
			// of the printWith:printParams:labelXml:labelSet: selector.
			IntPtr native_printerName = NSString.CreateNative (printerName);
			IntPtr native_printParams = NSString.CreateNative (printParams);
			IntPtr native_labelXml = NSString.CreateNative (labelXml);
			IntPtr native_labelSet = NSString.CreateNative (labelSet);
			if (IsDirectBinding) {
				Messaging.void_objc_msgSend_IntPtr_IntPtr_IntPtr_IntPtr (this.Handle, selPrintWithPrintParamsLabelXmlLabelSet_Handle, native_printerName, native_printParams, native_labelXml, native_labelSet);
			} else {
				Messaging.void_objc_msgSendSuper_IntPtr_IntPtr_IntPtr_IntPtr (this.SuperHandle, selPrintWithPrintParamsLabelXmlLabelSet_Handle, native_printerName, native_printParams, native_labelXml, native_labelSet);
			}
			// The native method returns nothing, so the native strings can be released right after
			// the send.
			NSString.ReleaseNative (native_printerName);
			NSString.ReleaseNative (native_printParams);
			NSString.ReleaseNative (native_labelXml);
			NSString.ReleaseNative (native_labelSet);
		}

		[Export ("renderLabel:labelRenderParams:printerName:")]
		public virtual string RenderLabel (string labelXml, string labelRenderParams, string printerName)
		{
			if (labelXml == null)
				throw new ArgumentNullException ("labelXml");
			if (labelRenderParams == null)
				throw new ArgumentNullException ("labelRenderParams");
			if (printerName == null)
				throw new ArgumentNullException ("printerName");
			// Created in the same order as the selector's three arguments: label XML, render
			// parameters, printer name.
			IntPtr native_labelXml = NSString.CreateNative (labelXml);
			IntPtr native_labelRenderParams = NSString.CreateNative (labelRenderParams);
			IntPtr native_printerName = NSString.CreateNative (printerName);
			string result;
			if (IsDirectBinding) {
				result = NSString.FromHandle (Messaging.IntPtr_objc_msgSend_IntPtr_IntPtr_IntPtr (this.Handle, selRenderLabelLabelRenderParamsPrinterName_Handle, native_labelXml, native_labelRenderParams, native_printerName));
			} else {
				result = NSString.FromHandle (Messaging.IntPtr_objc_msgSendSuper_IntPtr_IntPtr_IntPtr (this.SuperHandle, selRenderLabelLabelRenderParamsPrinterName_Handle, native_labelXml, native_labelRenderParams, native_printerName));
			}
			// Released only after FromHandle has copied the returned string.
			NSString.ReleaseNative (native_labelXml);
			NSString.ReleaseNative (native_labelRenderParams);
			NSString.ReleaseNative (native_printerName);
			return result;
		}
	}
}
