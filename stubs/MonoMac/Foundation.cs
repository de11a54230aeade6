/*
 * Stand-in for MonoMac.Foundation, the Cocoa Foundation bindings that exist only on macOS: only the
 * members the program (ThinkGear) calls. The bundle is the program's folder; a plist is read and
 * written as plain XML; the user defaults are kept in <config folder>/<CFBundleIdentifier>.plist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace MonoMac.Foundation
{
	[AttributeUsage(AttributeTargets.Class)]
	public class RegisterAttribute : Attribute
	{
		public RegisterAttribute(string name) { Name = name; }
		public string Name { get; private set; }
	}

	[AttributeUsage(AttributeTargets.Property)]
	public class ConnectAttribute : Attribute
	{
		public ConnectAttribute(string name) { }
	}

	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
	public class ExportAttribute : Attribute
	{
		public ExportAttribute(string selector) { Selector = selector; }
		public string Selector { get; private set; }
	}

	public class NSObject : IDisposable
	{
		// what a nib gives its objects: title, tag, and the action a click sends to the target
		internal string title, action;
		internal int tag;
		internal NSObject target;
		readonly Dictionary<string, NSObject> fields = new Dictionary<string, NSObject>();

		public NSObject() { }
		public NSObject(IntPtr handle) { Handle = handle; }
		public NSObject(NSCoder coder) { }

		public IntPtr Handle { get; set; }

		protected internal NSObject GetNativeField(string name)
		{
			NSObject value;
			fields.TryGetValue(name, out value);
			return value;
		}

		protected internal void SetNativeField(string name, NSObject value) { fields[name] = value; }

		/// <summary>
		/// Empty body: nothing is released here, unlike the MonoMac binding, which releases the
		/// native object.
		/// </summary>
		public void Dispose() { }
	}

	public class NSCoder : NSObject { }

	public class NSNotification : NSObject { }

	public class NSData : NSObject { }

	public class NSString : NSObject
	{
		readonly string value;

		public NSString(string value) { this.value = value; }

		public static explicit operator string(NSString s) { return s == null ? null : s.value; }

		public override string ToString() { return value; }
	}

	public class NSUrl : NSObject
	{
		internal readonly string text;

		public NSUrl() { }
		public NSUrl(string urlString) { text = urlString; }

		// the Handle is a URL from the LaunchServices stand-in: a C string holding a path
		public string Path { get { return Marshal.PtrToStringUTF8(Handle); } }
	}

	public class NSArray : NSObject
	{
		// the Handle is a snapshot from the LaunchServices stand-in: a count, then the item pointers
		public uint Count { get { return (uint)Marshal.ReadIntPtr(Handle); } }

		public IntPtr ValueAt(uint idx) { return Marshal.ReadIntPtr(Handle, IntPtr.Size * (int)(idx + 1)); }
	}

	public class NSDictionary : NSObject
	{
		internal readonly Dictionary<string, object> values;

		NSDictionary(Dictionary<string, object> values) { this.values = values; }

		public static NSDictionary FromFile(string path) { return new NSDictionary(Plist.Read(path)); }
	}

	public class NSBundle : NSObject
	{
		static readonly NSBundle main = new NSBundle();
		Dictionary<string, object> info;

		public static NSBundle MainBundle { get { return main; } }

		public string BundlePath { get { return System.IO.Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory); } }

		public string PathForResource(string name, string ofType) { return PathForResource(name, ofType, "", ""); }

		/// <summary>
		/// Looks only in the program's folder plus subpath and ignores localizationName. Cocoa
		/// searches the bundle's Resources folder and its localized subfolders.
		/// </summary>
		public string PathForResource(string name, string ofType, string subpath, string localizationName)
		{
			string path = System.IO.Path.Combine(BundlePath, subpath, name + "." + ofType);
			return File.Exists(path) ? path : null;
		}

		public NSObject ObjectForInfoDictionary(string key)
		{
			if (info == null)
				info = Plist.Read(System.IO.Path.Combine(BundlePath, "Info.plist"));
			object value;
			return info.TryGetValue(key, out value) ? new NSString(value.ToString()) : null;
		}
	}

	public class NSUserDefaults : NSObject
	{
		static NSUserDefaults standard;
		readonly Dictionary<string, object> registered = new Dictionary<string, object>();
		readonly Dictionary<string, object> values;
		readonly string file;

		NSUserDefaults()
		{
			string config = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify);
			file = Path.Combine(config, NSBundle.MainBundle.ObjectForInfoDictionary("CFBundleIdentifier") + ".plist");
			values = File.Exists(file) ? Plist.Read(file) : new Dictionary<string, object>();
		}

		public static NSUserDefaults StandardUserDefaults { get { return standard ?? (standard = new NSUserDefaults()); } }

		public void RegisterDefaults(NSDictionary registrationDictionary)
		{
			foreach (var pair in registrationDictionary.values)
				registered[pair.Key] = pair.Value;
		}

		public bool Synchronize()
		{
			lock (values)
				Plist.Write(file, values);
			return true;
		}

		object Find(string key)
		{
			object value;
			lock (values)
				if (values.TryGetValue(key, out value))
					return value;
			registered.TryGetValue(key, out value);
			return value;
		}

		/// <summary>
		/// Only a stored string is returned. Cocoa also converts a stored number to its string
		/// form.
		/// </summary>
		public string StringForKey(string defaultName) { return Find(defaultName) as string; }

		/// <summary>
		/// Only a stored boolean true gives true. Cocoa also reads strings such as "YES" and
		/// nonzero numbers as true.
		/// </summary>
		public bool BoolForKey(string defaultName) { return Find(defaultName) as bool? == true; }

		public void SetString(string value, string defaultName) { lock (values) values[defaultName] = value; }

		public void SetBool(bool value, string defaultName) { lock (values) values[defaultName] = value; }
	}

	// XML property lists holding one dict of strings and booleans
	static class Plist
	{
		internal static Dictionary<string, object> Read(string path)
		{
			var values = new Dictionary<string, object>();
			string key = null;
			foreach (XElement e in XDocument.Load(path).Root.Element("dict").Elements()) {
				if (e.Name == "key")
					key = e.Value;
				else
					values[key] = e.Name == "true" ? true : e.Name == "false" ? false : (object)e.Value;
			}
			return values;
		}

		internal static void Write(string path, Dictionary<string, object> values)
		{
			var dict = new XElement("dict");
			foreach (var pair in values) {
				dict.Add(new XElement("key", pair.Key));
				dict.Add(pair.Value is bool ? new XElement((bool)pair.Value ? "true" : "false") : new XElement("string", pair.Value));
			}
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			new XDocument(new XElement("plist", new XAttribute("version", "1.0"), dict)).Save(path);
		}
	}
}
