/*
 * Once launching finishes, builds the main window controller, holds it in a field and shows its
 * window as key; closing the last window quits the app.
 */
namespace UniversimPatcherMacOSX
{
	using Foundation;
	using AppKit;
	
	[Register("AppDelegate")]
	public class AppDelegate : NSApplicationDelegate
	{
		MainWindowController mainWindowController;
		
		public AppDelegate()
		{
		}
		
		public override void DidFinishLaunching (NSNotification notification)
		{
			mainWindowController = new MainWindowController();
			mainWindowController.Window.MakeKeyAndOrderFront(this);
		}
		
		public override bool ApplicationShouldTerminateAfterLastWindowClosed (NSApplication sender)
		{
			return true;
		}
	}
}
