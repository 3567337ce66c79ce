using System;

using Foundation;
using AppKit;

namespace UniversimPatcherMacOSX
{
	/// <summary>
	/// The registered name lets the GameLock XIB refer to this class.
	/// </summary>
	[Register ("GameLockController")]
	public class GameLockController : NSWindowController
	{
		#region Constructors
		
		// Called when created from unmanaged code
		public GameLockController (IntPtr handle) : base (handle)
		{
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public GameLockController (NSCoder coder) : base (coder)
		{
		}
		
		// Call to load from the XIB/NIB file
		public GameLockController () : base ("GameLock")
		{
		}

		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();

		}
		#endregion

		//strongly typed window accessor
		public new GameLock Window {
			get {
				// The cast throws InvalidCastException unless the window loaded from the XIB is a
				// GameLock.
				return (GameLock)base.Window;
			}
		}
	}
}
