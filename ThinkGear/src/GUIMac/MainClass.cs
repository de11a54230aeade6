/*
 * Starts the Cocoa application after loading the Growl framework binary from a Frameworks folder
 * found by walking up from the app's base directory, so notification bindings can resolve.
 */
using System;
using System.IO;
using MonoMac.AppKit;
using MonoMac.Foundation;
using MonoMac.ObjCRuntime;

namespace GUIMac
{
    class MainClass
    {
		#region Private

        static void Main (string[] args)
        {
			var appParent 		= Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory);
			var frameworkParent = Directory.GetParent(appParent.ToString());
			var frameworkPath 	= frameworkParent + "/Frameworks/Growl.framework/Growl";
	        // The framework must be loaded before NSApplication starts, because the app delegate's
	        // Growl calls need it.
	        Dlfcn.dlopen(frameworkPath, 0);

            NSApplication.Init ();
            NSApplication.Main(args);
        }
		#endregion
    }
}
