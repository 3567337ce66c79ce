using Foundation;

namespace UniversimPatcherMacOSX
{
	[Register ("GameLock")]
	partial class GameLock
	{
		[Outlet]
		AppKit.NSView keyData { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (keyData != null) {
				keyData.Dispose ();
				keyData = null;
			}
		}
	}
}
