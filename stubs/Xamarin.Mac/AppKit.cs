// Stand-in for macOS AppKit (Xamarin.Mac): a plain, text-mode replacement of the members the launcher calls.
// What a window shows is printed; a line typed on standard input clicks the key window's button of that title.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using CoreGraphics;
using Foundation;

namespace AppKit
{
	public class NSApplication : NSObject
	{
		internal NSWindow KeyWindow;

		public static NSApplication SharedApplication { get; private set; }

		public NSApplicationDelegate Delegate { get; set; }

		// The bundle's Contents folder: the program itself lies in Contents/MonoBundle
		internal static string Contents {
			get { return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "..")); }
		}

		public static void Init()
		{
			SharedApplication = new NSApplication();
		}

		/// <summary>
		/// Unlike AppKit, whose Main runs the event loop and does not return, this one reads
		/// standard input and returns at its end unless the delegate asks to terminate.
		/// </summary>
		public static void Main(string[] args)
		{
			NSApplication app = SharedApplication;
			XElement info = XElement.Load(Path.Combine(Contents, "Info.plist"));
			Nib.Load((string)info.Descendants("key").First(k => k.Value == "NSMainNibFile").ElementsAfterSelf().First(), app);
			app.Delegate?.DidFinishLaunching(new NSNotification());

			string line;
			while ((line = Console.In.ReadLine()) != null) {
				lock (MainThread)
					app.KeyWindow?.Click(line.Trim());
			}
			// End of input closes the window
			if (app.Delegate != null && app.Delegate.ApplicationShouldTerminateAfterLastWindowClosed(app))
				Environment.Exit(0);
		}
	}

	public class NSApplicationDelegate : NSObject
	{
		public virtual void DidFinishLaunching(NSNotification notification)
		{
		}

		public virtual bool ApplicationShouldTerminateAfterLastWindowClosed(NSApplication sender)
		{
			return false;
		}
	}

	public class NSWindowController : NSObject
	{
		public NSWindowController(IntPtr handle)
		{
		}

		public NSWindowController(NSCoder coder)
		{
		}

		public NSWindowController(string windowNibName)
		{
			// Loads the nib at once, while AppKit's window controller loads it only when its
			// window is first needed.
			Nib.Load(windowNibName, this);
		}

		public NSWindow Window { get; internal set; }
	}

	public class NSWindow : NSObject
	{
		internal readonly List<NSView> Views = new List<NSView>();

		public NSWindow(IntPtr handle)
		{
		}

		public NSWindow(NSCoder coder)
		{
		}

		/// <summary>
		/// Only prints the button titles, where AppKit would show the window on screen and bring it
		/// to the front.
		/// </summary>
		public void MakeKeyAndOrderFront(NSObject sender)
		{
			NSApplication.SharedApplication.KeyWindow = this;
			Console.WriteLine("buttons: " + string.Join(", ", Views.OfType<NSButton>().Select(b => b.Title)));
		}

		internal void Click(string title)
		{
			Views.OfType<NSButton>().FirstOrDefault(b => b.Title == title && b.Enabled)?.SendAction();
		}
	}

	public class NSView : NSObject
	{
		// The name of the outlet the nib connects it to, which what it shows is printed under
		internal string Outlet;

		/// <summary>
		/// Hidden views still print their values here, unlike AppKit, which does not draw them.
		/// </summary>
		public bool Hidden { get; set; }

		internal void Show(string value)
		{
			if (Outlet != null)
				Console.WriteLine(Outlet + ": " + value);
		}
	}

	public class NSControl : NSView
	{
		string stringValue = "";
		double doubleValue;
		internal NSObject Target;
		internal string Action;

		public bool Enabled { get; set; } = true;

		public string StringValue {
			get { return stringValue; }
			set { stringValue = value; Show(value); }
		}

		public double DoubleValue {
			get { return doubleValue; }
			set { doubleValue = value; Show(value.ToString(CultureInfo.InvariantCulture)); }
		}

		// Sends the nib's action to its target: the target's method marked [Action] with that selector
		internal void SendAction()
		{
			for (Type t = Target.GetType(); t != null; t = t.BaseType) {
				MethodInfo method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
					.FirstOrDefault(m => m.GetCustomAttribute<ActionAttribute>()?.Selector == Action);
				if (method != null) {
					method.Invoke(Target, new object[] { this });
					return;
				}
			}
		}
	}

	public class NSTextField : NSControl
	{
		public NSTextField(CGRect frameRect)
		{
		}

		internal NSTextField()
		{
		}
	}

	public class NSButton : NSControl
	{
		string title = "";

		public string Title {
			get { return title; }
			set { title = value; Show(value); }
		}
	}

	public class NSLevelIndicator : NSControl
	{
	}

	public class NSProgressIndicator : NSView
	{
	}

	public enum NSAlertStyle
	{
		Informational,
		Critical
	}

	public class NSAlert : NSObject
	{
		public NSAlertStyle AlertStyle { get; set; }
		public string MessageText { get; set; } = "";
		public string InformativeText { get; set; } = "";
		public bool ShowsSuppressionButton { get; set; }
		public NSView AccessoryView { get; set; }

		/// <summary>
		/// The title is ignored, unlike AppKit, which adds a button, so RunModal can only answer as
		/// if the first button were clicked.
		/// </summary>
		public void AddButton(string title)
		{
		}

		public void Layout()
		{
		}

		// Prints the alert; a text field as its accessory view takes one line of input
		public nint RunModal()
		{
			Console.WriteLine(MessageText);
			Console.WriteLine(InformativeText);
			if (AccessoryView is NSTextField field)
				field.StringValue = Console.In.ReadLine() ?? "";
			return 1000; // the first button's return
		}
	}

	// Loads Contents/Resources/<name>.xib with its File's Owner: makes its objects, connects them, then wakes them
	static class Nib
	{
		static readonly Dictionary<string, Type> Elements = new Dictionary<string, Type> {
			{ "window", typeof(NSWindow) },
			{ "textField", typeof(NSTextField) },
			{ "button", typeof(NSButton) },
			{ "levelIndicator", typeof(NSLevelIndicator) },
			{ "progressIndicator", typeof(NSProgressIndicator) },
		};

		internal static void Load(string name, NSObject owner)
		{
			XElement nib = XElement.Load(Path.Combine(NSApplication.Contents, "Resources", name + ".xib"));
			var objects = new Dictionary<string, NSObject> { { "-2", owner } };
			var made = new List<NSObject>();
			foreach (XElement e in nib.Descendants().Where(e => !((string)e.Attribute("id") ?? "-").StartsWith("-")
					&& (e.Attribute("customClass") != null || Elements.ContainsKey(e.Name.LocalName)))) {
				NSObject o = Make(e);
				objects[(string)e.Attribute("id")] = o;
				made.Add(o);
				if (o is NSButton button)
					button.Title = (string)e.Attribute("title") ?? "";
				if (o is NSView view)
					((NSWindow)objects[(string)e.Ancestors("window").First().Attribute("id")]).Views.Add(view);
			}

			foreach (XElement outlet in nib.Descendants("outlet")) {
				NSObject source = objects[(string)outlet.Parent.Parent.Attribute("id")];
				NSObject destination = objects[(string)outlet.Attribute("destination")];
				string property = (string)outlet.Attribute("property");
				Settable(source.GetType(), property).SetValue(source, destination);
				if (destination is NSView view)
					view.Outlet = property;
			}
			foreach (XElement action in nib.Descendants("action")) {
				NSControl control = (NSControl)objects[(string)action.Parent.Parent.Attribute("id")];
				control.Target = objects[(string)action.Attribute("target")];
				control.Action = (string)action.Attribute("selector");
			}

			foreach (NSObject o in made)
				o.AwakeFromNib();
		}

		// A custom class by its [Register] name, through its initWithCoder: constructor where it has one
		static NSObject Make(XElement e)
		{
			string customClass = (string)e.Attribute("customClass");
			Type type = customClass == null ? Elements[e.Name.LocalName]
				: Assembly.GetEntryAssembly().GetTypes().First(t => t.GetCustomAttribute<RegisterAttribute>(false)?.Name == customClass);
			ConstructorInfo withCoder = type.GetConstructor(new[] { typeof(NSCoder) });
			return withCoder != null ? (NSObject)withCoder.Invoke(new object[] { new NSCoder() }) : (NSObject)Activator.CreateInstance(type, true);
		}

		// The outlet's property: the nearest writable one of that name, up the class hierarchy
		static PropertyInfo Settable(Type type, string name)
		{
			for (Type t = type; t != null; t = t.BaseType) {
				PropertyInfo p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly | BindingFlags.IgnoreCase);
				if (p != null && p.CanWrite)
					return p;
			}
			throw new InvalidOperationException("No outlet " + name + " on " + type);
		}
	}
}
