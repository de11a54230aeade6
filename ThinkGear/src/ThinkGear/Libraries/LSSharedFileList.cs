/*
 * Manages whether a path appears in the session login-items list by calling LaunchServices
 * functions through P/Invoke. AddToLoginItems appends a URL to the list. FindInLoginItems takes a
 * snapshot of the list and resolves each item to a URL, comparing the URL's path with the given
 * name. RemoveFromLoginItems first calls FindInLoginItems, then removes the returned item. Each
 * call creates its own list reference and releases it with CFRelease.
 */
using System;
using System.Runtime.InteropServices;
using MonoMac.Foundation;
using MonoMac.ObjCRuntime;
using MonoMac.CoreFoundation;

namespace ThinkGear.Libraries
{
    class LSSharedFileList
    {
        /*
			CoreServices wrapper for interacting with the login items.
		*/
		const string LSSharedFileListLibrary = "/System/Library/Frameworks/CoreServices.framework/Versions/A/Frameworks/LaunchServices.framework/LaunchServices";
		const string CoreFoundationLibrary = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";	
			
		/// <summary>
		/// Ok means the insert produced an item, or the item to remove was found.
		/// </summary>
		public enum ItemStatuses
		{
			Ok = 0,
			NotOk = 1
		};
		
		[DllImport(LSSharedFileListLibrary, EntryPoint="LSSharedFileListCreate")] 
		static extern IntPtr LSSharedFileListCreate (IntPtr inAllocator, IntPtr inListType, IntPtr listOptions); 
		[DllImport(LSSharedFileListLibrary, EntryPoint="LSSharedFileListInsertItemURL")] 
		static extern IntPtr LSSharedFileListInsertItemURL (IntPtr inList, IntPtr insertAfterThisItem, IntPtr inDisplayName, IntPtr inIconRef, IntPtr inURL, IntPtr inPropertiesToSet, IntPtr inPropertiesToClear); 
		[DllImport(LSSharedFileListLibrary, EntryPoint="LSSharedFileListCopySnapshot")] 
		static extern IntPtr LSSharedFileListCopySnapshot (IntPtr inList, out uint outSnapshotSeed);
		[DllImport(LSSharedFileListLibrary, EntryPoint="LSSharedFileListItemResolve")]
		static extern uint LSSharedFileListItemResolve (IntPtr inItem, uint inFlags, out IntPtr outURL, IntPtr outRef);
		[DllImport(LSSharedFileListLibrary, EntryPoint="LSSharedFileListItemRemove")] 
		static extern uint LSSharedFileListItemRemove (IntPtr inList, IntPtr inItem);
		[DllImport(CoreFoundationLibrary, EntryPoint="CFRelease")]
		static extern void CFRelease (IntPtr handle);
		
		
		/// <summary>
		/// The exported constant is looked up by dlopen on each access, and zero is returned if the
		/// library cannot be opened.
		/// </summary>
		static IntPtr kLSSharedFileListItemLast {
			get {
				IntPtr result = IntPtr.Zero;
				IntPtr lib = Dlfcn.dlopen (LSSharedFileListLibrary, 0);
				if (lib == IntPtr.Zero) return result;
				try {
					result = Dlfcn.GetIntPtr (lib, "kLSSharedFileListItemLast");
				} finally {
					Dlfcn.dlclose (lib);
				}
				return result;				
			}
		}
		
		static IntPtr kLSSharedFileListSessionLoginItems {
			get {
				IntPtr result = IntPtr.Zero;
				IntPtr lib = Dlfcn.dlopen (LSSharedFileListLibrary, 0);
				if (lib == IntPtr.Zero) return result;
				try {
					result = Dlfcn.GetIntPtr (lib, "kLSSharedFileListSessionLoginItems");
				} finally {
					Dlfcn.dlclose (lib);
				}
				return result;				
			}
		}
		
		/// <summary>
		/// Ok is returned only when the insert hands back an item; both that item and the list are
		/// released before returning.
		/// </summary>
		public static ItemStatuses AddToLoginItems (string fileName)
		{
			var url = CFUrl.FromFile (fileName);
			
			var list = LSSharedFileListCreate (IntPtr.Zero, kLSSharedFileListSessionLoginItems, IntPtr.Zero);
			
			if(list != IntPtr.Zero) {
				var item = LSSharedFileListInsertItemURL (list, kLSSharedFileListItemLast, IntPtr.Zero, IntPtr.Zero, url.Handle, IntPtr.Zero, IntPtr.Zero);
				
				if(item != IntPtr.Zero) {
					CFRelease (item);
					CFRelease (list);
					return ItemStatuses.Ok;
				}
				CFRelease (list);
			}
			
			return ItemStatuses.NotOk;
		}
		
		/// <summary>
		/// The item is found first because removal needs the list's own item reference, not a path.
		/// </summary>
		public static ItemStatuses RemoveFromLoginItems (string fileName)
		{
			var item = FindInLoginItems(fileName);
			if(item != IntPtr.Zero) {
				var list = LSSharedFileListCreate (IntPtr.Zero, kLSSharedFileListSessionLoginItems, IntPtr.Zero);
				LSSharedFileListItemRemove (list, item);
				
				CFRelease (list);
				
				return ItemStatuses.Ok;
			} 
			
			return ItemStatuses.NotOk;
		}
		
		/// <summary>
		/// Returns the matching item handle, or IntPtr.Zero if no item resolves to exactly this
		/// path.
		/// </summary>
		public static IntPtr FindInLoginItems (string fileName)
		{
			var url = CFUrl.FromFile (fileName);
			
			var list = LSSharedFileListCreate (IntPtr.Zero, kLSSharedFileListSessionLoginItems, IntPtr.Zero);
			if(list != IntPtr.Zero) {
				uint seed;
				var array = new NSArray();
				array.Handle = LSSharedFileListCopySnapshot (list, out seed);
				
				for (uint i = 0; i < array.Count; i++) {
					var item = array.ValueAt(i);
					var ptr = url.Handle;
					// A nonzero result means the item could not be resolved to a URL, so it is
					// skipped.
					if(LSSharedFileListItemResolve (item, 0, out ptr, IntPtr.Zero) != 0) {
						continue;
					}
					var nsurl = new NSUrl();
					nsurl.Handle = ptr;
					
					// This is an exact string comparison, so a path differing only by a trailing
					// slash or by letter case does not match.
					if(fileName == nsurl.Path) {					
						CFRelease (ptr);
						CFRelease (list);
						return item;
					}
					CFRelease (ptr);
				}
			}
			
			CFRelease (list);
			
			return IntPtr.Zero;
		}
    }
}
