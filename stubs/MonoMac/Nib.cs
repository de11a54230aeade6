/*
 * Stand-in for the Cocoa nib loader (part of the MonoMac/AppKit stand-in): reads a .xib from the program's
 * folder in its plain XML form. It creates the objects listed under <objects> (a customClass by its
 * [Register] name, through its NSCoder constructor where it has one), with their titles, tags, states,
 * frames, menu items, subviews and toolbar items, then sets the outlets and actions from <connections>.
 * The id "-2" is the File's Owner passed in, "-3" the application.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using MonoMac.Foundation;

namespace MonoMac.AppKit
{
	static class Nib
	{
		internal static void Load(string name, NSObject owner)
		{
			var objects = new Dictionary<string, NSObject> { { "-2", owner }, { "-3", NSApplication.SharedApplication } };
			var connected = new List<KeyValuePair<XElement, NSObject>>();
			XElement root = XDocument.Load(Path.Combine(NSBundle.MainBundle.BundlePath, name + ".xib")).Root;
			foreach (XElement e in root.Element("objects").Elements())
				Create(e, null, objects, connected);
			foreach (var pair in connected)
				foreach (XElement c in pair.Key.Element("connections").Elements()) {
					if (c.Name == "outlet")
						pair.Value.SetNativeField((string)c.Attribute("property"), objects[(string)c.Attribute("destination")]);
					else {
						pair.Value.action = (string)c.Attribute("selector");
						pair.Value.target = objects[(string)c.Attribute("target")];
					}
				}
		}

		static void Create(XElement e, NSObject parent, Dictionary<string, NSObject> objects, List<KeyValuePair<XElement, NSObject>> connected)
		{
			string id = (string)e.Attribute("id");
			NSObject o = id != null && objects.ContainsKey(id) ? objects[id] : New(e);
			if (o != null) {
				objects[id] = o;
				XElement cell = e.Elements().FirstOrDefault(c => c.Name.LocalName.EndsWith("Cell"));
				o.title = (string)(e.Attribute("title") ?? e.Attribute("label") ?? cell?.Attribute("title"));
				o.tag = (int?)e.Attribute("tag") ?? 0;
				XElement rect = e.Element("rect");
				// The rect's x and y are dropped, so every frame here starts at 0,0. Cocoa's nib
				// loader keeps the origin given in the xib.
				var frame = rect == null ? RectangleF.Empty : new RectangleF(0, 0, (float)rect.Attribute("width"), (float)rect.Attribute("height"));
				var menuItem = o as NSMenuItem;
				if (menuItem != null) {
					menuItem.hidden = (string)e.Attribute("hidden") == "YES";
					((NSMenu)parent).items.Add(menuItem);
				}
				var button = o as NSButton;
				if (button != null) {
					button.checkbox = (string)cell?.Attribute("type") == "check";
					button.state = (string)cell?.Attribute("state") == "on" ? NSCellStateValue.On : NSCellStateValue.Off;
				}
				if (o is NSToolbarItem)
					((NSWindow)parent).toolbarItems.Add((NSToolbarItem)o);
				var window = o as NSWindow;
				if (window != null)
					window.Frame = frame;
				var view = o as NSView;
				if (view != null) {
					view.id = id;
					view.Frame = frame;
					if ((string)e.Attribute("key") == "contentView")
						((NSWindow)parent).ContentView = view;
					else if (parent is NSView) {
						view.superview = (NSView)parent;
						view.superview.subviews.Add(view);
					}
				}
				if (e.Element("connections") != null)
					connected.Add(new KeyValuePair<XElement, NSObject>(e, o));
			}
			foreach (XElement child in e.Elements())
				Create(child, o ?? parent, objects, connected);
		}

		static NSObject New(XElement e)
		{
			string customClass = (string)e.Attribute("customClass");
			if (customClass != null) {
				Type type = Assembly.GetEntryAssembly().GetTypes().First(t => t.GetCustomAttribute<RegisterAttribute>()?.Name == customClass);
				ConstructorInfo coder = type.GetConstructor(new[] { typeof(NSCoder) });
				return (NSObject)(coder != null ? coder.Invoke(new object[] { new NSCoder() }) : Activator.CreateInstance(type));
			}
			switch (e.Name.LocalName) {
			case "menu": return new NSMenu();
			case "menuItem": return new NSMenuItem();
			case "window": return new NSWindow();
			case "view": case "customView": return new NSView();
			case "button": return new NSButton();
			case "popUpButton": return new NSPopUpButton();
			case "textField": return new NSTextField();
			case "toolbarItem": return new NSToolbarItem();
			default: return null;
			}
		}
	}
}
