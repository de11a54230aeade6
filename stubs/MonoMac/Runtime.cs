/*
 * Stand-in for MonoMac.ObjCRuntime (Dlfcn), MonoMac.CoreFoundation (CFUrl) and the Growl framework's
 * MonoMac binding, which exist only on macOS: only the members the program (ThinkGear) calls.
 * A Growl notification is printed.
 */
using System;
using System.Runtime.InteropServices;
using MonoMac.Foundation;

namespace MonoMac.ObjCRuntime
{
	public static class Dlfcn
	{
		public static IntPtr dlopen(string path, int mode)
		{
			IntPtr handle;
			return NativeLibrary.TryLoad(path, out handle) ? handle : IntPtr.Zero;
		}

		public static IntPtr GetIntPtr(IntPtr handle, string symbol)
		{
			IntPtr address;
			return NativeLibrary.TryGetExport(handle, symbol, out address) ? Marshal.ReadIntPtr(address) : IntPtr.Zero;
		}

		public static int dlclose(IntPtr handle)
		{
			NativeLibrary.Free(handle);
			return 0;
		}
	}
}

namespace MonoMac.CoreFoundation
{
	public class CFUrl
	{
		// what the LaunchServices stand-in takes for a URL: the path as a C string
		public IntPtr Handle { get; private set; }

		public static CFUrl FromFile(string filename) { return new CFUrl { Handle = Marshal.StringToCoTaskMemUTF8(filename) }; }
	}
}

namespace MonoMac.Growl
{
	public static class GrowlApplicationBridge
	{
		public static NSObject WeakDelegate { get; set; }

		public static void Notify(string title, string description, string notificationName, NSData iconData, int priority, bool isSticky, NSObject clickContext)
		{
			MonoMac.AppKit.Screen.Show("notification: " + title + " - " + description);
		}
	}
}
