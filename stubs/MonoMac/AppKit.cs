/*
 * Stand-in for MonoMac.AppKit, the Cocoa bindings that exist only on macOS: only the members the program
 * (ThinkGear) calls. It renders nothing: it prints one line whenever something a user would see
 * changes, and NSApplication.Main takes clicks as lines on standard input: an action selector with an
 * optional tag ("openPreferences:", "checkboxPressed: 2"), "performClose:" (closes the key window) and
 * "terminate:" (quits, as does the end of input).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using MonoMac.Foundation;

namespace MonoMac.AppKit
{
	static class Screen
	{
		static readonly object gate = new object();

		internal static void Show(string line)
		{
			lock (gate)
				Console.WriteLine(line);
		}
	}

	public class NSApplicationDelegate : NSObject
	{
		public virtual void FinishedLaunching(NSObject notification) { }
		public virtual void WillTerminate(NSNotification notification) { }
	}

	public class NSApplication : NSObject
	{
		static readonly NSApplication shared = new NSApplication();

		public static NSApplication SharedApplication { get { return shared; } }

		// LSSharedFileList.cs imports framework paths: they lead to the LaunchServices stand-in
		public static void Init()
		{
			NativeLibrary.SetDllImportResolver(Assembly.GetEntryAssembly(), (name, assembly, path) =>
				name.StartsWith("/System/Library/Frameworks/")
					? NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "libLaunchServices.so"))
					: IntPtr.Zero);
		}

		public static void Main(string[] args)
		{
			Nib.Load((string)(NSString)NSBundle.MainBundle.ObjectForInfoDictionary("NSMainNibFile"), shared);
			var appDelegate = (NSApplicationDelegate)shared.GetNativeField("delegate");
			appDelegate.FinishedLaunching(new NSNotification());
			string line;
			string[] words;
			while ((line = Console.ReadLine()) != null
				&& (words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries)).FirstOrDefault() != "terminate:")
				Click(words);
			appDelegate.WillTerminate(new NSNotification());
			NSUserDefaults.StandardUserDefaults.Synchronize();
			Screen.Show("application quit");
			Environment.Exit(0);
		}

		/// <summary>
		/// Empty body: no application is activated here, unlike Cocoa, which brings the application
		/// to the front.
		/// </summary>
		public void ActivateIgnoringOtherApps(bool flag) { }

		// the item or control with that action (and tag), in the key window first, then in the status menu
		static void Click(string[] words)
		{
			if (words.Length == 0)
				return;
			NSWindow window = NSWindow.key;
			if (words[0] == "performClose:" && window != null) {
				window.Close();
				return;
			}
			int tag = 0;
			bool tagged = words.Length > 1;
			if (tagged && !int.TryParse(words[1], out tag))
				tag = int.MinValue;
			var clickable = (window == null ? Enumerable.Empty<NSObject>() : window.Clickable())
				.Concat(NSStatusBar.SystemStatusBar.items.SelectMany(i => i.Menu.items.Where(m => !m.Hidden)));
			NSObject sender = clickable.FirstOrDefault(o => o.action == words[0] && (!tagged || o.tag == tag));
			if (sender == null) {
				Screen.Show("nothing to click for " + string.Join(" ", words));
				return;
			}
			var button = sender as NSButton;
			if (button != null && button.checkbox)
				button.State = button.State == NSCellStateValue.On ? NSCellStateValue.Off : NSCellStateValue.On;
			sender.target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
				.First(m => m.GetCustomAttribute<ExportAttribute>()?.Selector == sender.action)
				.Invoke(sender.target, BindingFlags.DoNotWrapExceptions, null, new object[] { sender }, null);
		}
	}

	public class NSImage : NSObject
	{
		internal readonly string fileName;

		public NSImage(string fileName) { this.fileName = fileName; }
	}

	public class NSMenu : NSObject
	{
		internal readonly List<NSMenuItem> items = new List<NSMenuItem>();

		public NSMenuItem ItemWithTag(int tag) { return items.FirstOrDefault(i => i.tag == tag); }
	}

	public class NSMenuItem : NSObject
	{
		internal bool hidden;

		public string Title {
			get { return title; }
			set { if (value != title) { title = value; Screen.Show("menu item: " + Describe()); } }
		}

		public bool Hidden {
			get { return hidden; }
			set { if (value != hidden) { hidden = value; Screen.Show("menu item: " + Describe()); } }
		}

		internal string Describe() { return title + (action == null ? "" : " (" + action + ")") + (hidden ? " [hidden]" : ""); }
	}

	public class NSStatusBar : NSObject
	{
		static readonly NSStatusBar system = new NSStatusBar();
		internal readonly List<NSStatusItem> items = new List<NSStatusItem>();

		public static NSStatusBar SystemStatusBar { get { return system; } }

		public NSStatusItem CreateStatusItem(float length)
		{
			var item = new NSStatusItem();
			items.Add(item);
			return item;
		}
	}

	public class NSStatusItem : NSObject
	{
		NSMenu menu;
		NSImage image;

		public bool HighlightMode { get; set; }

		public NSMenu Menu {
			get { return menu; }
			set { menu = value; Screen.Show("status item menu: " + string.Join(" | ", value.items.Select(i => i.Describe()))); }
		}

		public NSImage Image {
			get { return image; }
			set { if (value != image) { image = value; Screen.Show("status item image: " + Path.GetFileName(value.fileName)); } }
		}
	}

	public class NSWorkspace : NSObject
	{
		static readonly NSWorkspace shared = new NSWorkspace();

		public static NSWorkspace SharedWorkspace { get { return shared; } }

		public bool OpenUrl(NSUrl url)
		{
			// Only prints the URL and returns true. Cocoa's NSWorkspace opens the URL in its
			// default application and reports whether that succeeded.
			Screen.Show("open url: " + url.text);
			return true;
		}
	}

	public enum NSCellStateValue { Off = 0, On = 1 }

	public class NSView : NSObject
	{
		internal string id;
		internal NSView superview;
		internal NSWindow window;
		internal readonly List<NSView> subviews = new List<NSView>();

		/// <summary>
		/// Only stored: a hidden view is still listed when the window content is printed, and it
		/// can still be clicked. In Cocoa a hidden view is neither drawn nor clickable.
		/// </summary>
		public bool Hidden { get; set; }

		public RectangleF Frame { get; set; }

		public RectangleF Bounds { get { return new RectangleF(PointF.Empty, Frame.Size); } }

		public int Tag { get { return tag; } }

		public NSView ViewWithTag(int tag)
		{
			if (this.tag == tag)
				return this;
			return subviews.Select(v => v.ViewWithTag(tag)).FirstOrDefault(v => v != null);
		}

		internal IEnumerable<NSView> All() { return subviews.SelectMany(v => new[] { v }.Concat(v.All())); }

		internal virtual string Describe() { return null; }

		// a control prints its new state only while its view is the content of an open window
		internal void Changed()
		{
			NSView top = this;
			while (top.superview != null)
				top = top.superview;
			if (top.window != null && top.window.open && top.window.ContentView == top)
				Screen.Show("window control: " + Describe());
		}
	}

	public class NSButton : NSView
	{
		internal bool checkbox;
		internal NSCellStateValue state;

		public NSCellStateValue State {
			get { return state; }
			set { if (value != state) { state = value; Changed(); } }
		}

		internal override string Describe()
		{
			return (state == NSCellStateValue.On ? "[x] " : "[ ] ") + title + " (" + action + " " + tag + ")";
		}
	}

	public class NSPopUpButton : NSView
	{
		readonly List<string> items = new List<string>();

		public void RemoveAllItems()
		{
			items.Clear();
			Changed();
		}

		public void AddItems(string[] itemTitles)
		{
			items.AddRange(itemTitles);
			Changed();
		}

		internal override string Describe() { return "pop-up: " + string.Join(", ", items); }
	}

	public class NSTextField : NSView
	{
		public string StringValue {
			get { return title; }
			set { if (value != title) { title = value; Changed(); } }
		}

		internal override string Describe() { return "\"" + title + "\""; }
	}

	public class NSToolbarItem : NSObject { }

	public class NSWindow : NSObject
	{
		internal static NSWindow key;
		internal bool open;
		internal readonly List<NSToolbarItem> toolbarItems = new List<NSToolbarItem>();
		NSView contentView;

		internal NSWindow() { }
		public NSWindow(IntPtr handle) : base(handle) { }
		public NSWindow(NSCoder coder) : base(coder) { }

		public event EventHandler WillClose = delegate { };

		public RectangleF Frame { get; internal set; }

		public NSView ContentView {
			get { return contentView; }
			set {
				if (value == contentView)
					return;
				contentView = value;
				value.window = this;
				if (open)
					ShowContent();
			}
		}

		/// <summary>
		/// Frame and content rectangles are the same here. In Cocoa the frame of a titled window
		/// also holds the title bar, so the content rectangle is smaller.
		/// </summary>
		public RectangleF ContentRectFor(RectangleF frameRect) { return frameRect; }

		public RectangleF FrameRectFor(RectangleF contentRect) { return contentRect; }

		/// <summary>
		/// The display and animate arguments are ignored, and nothing is printed when the frame
		/// changes.
		/// </summary>
		public void SetFrame(RectangleF frameRect, bool display, bool animate) { Frame = frameRect; }

		public virtual void BecomeKeyWindow() { }

		public void MakeKeyAndOrderFront(NSObject sender)
		{
			open = true;
			Screen.Show("window opened: " + title + " | " + string.Join(" | ", toolbarItems.Select(i => i.title + " (" + i.action + ")")));
			ShowContent();
			key = this;
			BecomeKeyWindow();
		}

		internal void Close()
		{
			WillClose(this, EventArgs.Empty);
			open = false;
			if (key == this)
				key = null;
			Screen.Show("window closed: " + title);
		}

		void ShowContent()
		{
			Screen.Show("window content: " + contentView.id + string.Concat(contentView.All().Select(v => v.Describe()).Where(d => d != null).Select(d => " | " + d)));
		}

		internal IEnumerable<NSObject> Clickable() { return toolbarItems.Concat<NSObject>(contentView.All()); }
	}

	public class NSWindowController : NSObject
	{
		public NSWindowController(IntPtr handle) : base(handle) { }
		public NSWindowController(NSCoder coder) : base(coder) { }
		public NSWindowController(string windowNibName) { Nib.Load(windowNibName, this); }

		public NSWindow Window { get { return (NSWindow)GetNativeField("window"); } }
	}
}
