using System;

using Foundation;
using AppKit;

namespace UniversimPatcherMacOSX
{
	public partial class GameLock : NSWindow
	{
		#region Constructors

		// Called when created from unmanaged code
		public GameLock (IntPtr handle) : base (handle)
		{
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public GameLock (NSCoder coder) : base (coder)
		{
		}

		/// <summary>
		/// AppKit has connected outlets such as keyData by the time this runs.
		/// </summary>
		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();
		}

		#endregion
	}
}
