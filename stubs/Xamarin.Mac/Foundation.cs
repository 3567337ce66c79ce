// Stand-in for macOS Foundation (Xamarin.Mac): a plain, text-mode replacement of the members the launcher calls.
using System;

namespace Foundation
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class RegisterAttribute : Attribute
	{
		public RegisterAttribute(string name) { Name = name; }
		public string Name { get; }
	}

	[AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method)]
	public sealed class ExportAttribute : Attribute
	{
		public ExportAttribute(string selector) { Selector = selector; }
		public string Selector { get; }
	}

	[AttributeUsage(AttributeTargets.Property)]
	public sealed class OutletAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Method)]
	public sealed class ActionAttribute : Attribute
	{
		public ActionAttribute(string selector) { Selector = selector; }
		public string Selector { get; }
	}

	public class NSObject : IDisposable
	{
		// What runs "on the main thread" runs under this one lock
		internal static readonly object MainThread = new object();

		public virtual void AwakeFromNib()
		{
		}

		public void InvokeOnMainThread(Action action)
		{
			lock (MainThread)
				action();
		}

		public void Dispose()
		{
		}
	}

	public class NSCoder : NSObject
	{
	}

	public class NSNotification : NSObject
	{
	}
}
