/*
 * Wraps the window loaded from the "MainWindow" nib: the parameterless constructor loads it, the
 * handle and coder constructors serve native creation, and Window casts the base window to
 * MainWindow.
 */
namespace UniversimPatcherMacOSX
{
	using System;
	using AppKit;
	using Foundation;
	
	
	[Register ("MainWindowController")]
	public class MainWindowController : NSWindowController
	{
		public MainWindowController (IntPtr handle) : base (handle)
		{
		}
		
		[Export ("initWithCoder:")]
		public MainWindowController (NSCoder coder) : base (coder)
		{
		}
		
		public MainWindowController () : base ("MainWindow")
		{
		}
		
		public override void AwakeFromNib ()
		{
			base.AwakeFromNib();
		}
		
		public new MainWindow Window {
			get { return (MainWindow)base.Window; }
		}
	}
}
