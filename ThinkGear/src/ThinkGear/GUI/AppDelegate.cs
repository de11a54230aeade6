/*
 * Runs the menu-bar status item that reflects the state of a Bridge connector. The constructor
 * loads the icons, registers the bundled defaults and builds the version string. FinishedLaunching
 * subscribes handlers to the connector's events and then starts it. Each handler updates the
 * shared state and/or numClients fields and then calls UpdateAppState, which redraws the icon, the
 * status title and the Retry item. Menu actions retry after an error, open a single Preferences
 * window, or open support pages in the browser.
 */
using System;
using MonoMac.AppKit;
using MonoMac.Foundation;
using MonoMac.Growl;
using ThinkGear.Libraries;
using NLog;

namespace ThinkGear.GUI
{
	[Register ("AppDelegate")]
	public class AppDelegate : NSApplicationDelegate
	{
		#region Private

		/// <summary>
		/// Support pages opened by the openSupport and reportBug menu actions.
		/// </summary>
		private const string SUPPORT_URL = "http://support.example";
        private const string SUPPORT_ISSUE_URL = "http://support.example/discussion/new?discussion[title]=ThinkGear%20Connector%20Bug";

		/// <summary>
		/// Placeholder {0} is the client count and {1} is the plural suffix, so 3 clients gives "3
		/// connected applications".
		/// </summary>
		private const string CONNECTED_STATUS = "{0} connected application{1}";
		private const string NOT_CONNECTED_STATUS = "No connected applications";

		#region Outlets

		[Connect ("statusMenu")]
		private NSMenu statusMenu { get { return (NSMenu)GetNativeField ("statusMenu"); } set { SetNativeField ("statusMenu", value); } }

		#endregion

		/// <summary>
		/// Null whenever no Preferences window is open: openPreferences sets it and the window's
		/// WillClose handler clears it.
		/// </summary>
		private MainWindowController mainWindowController;

		private NSUserDefaults preferences = NSUserDefaults.StandardUserDefaults;

		/// <summary>
		/// Loaded once in the constructor and swapped onto the status item by UpdateAppState.
		/// </summary>
		private NSImage errorIcon; 
		private NSImage scanningIcon;
		private NSImage connectedIcon;
		private NSImage idleIcon;

		Bridge connector;
		/// <summary>
		/// Raised and lowered by the client events; it drives the status title and which state
		/// ErrorCleared returns to.
		/// </summary>
		int numClients = 0;
		ConnectionStates state = ConnectionStates.Idle;

		/// <summary>
		/// These are assigned in FinishedLaunching, and UpdateAppState dereferences them, so it
		/// must not run before they exist.
		/// </summary>
		NSStatusItem menuBarItem;
		NSMenuItem statusMenuItem;
		NSMenuItem retryMenuItem;

		#endregion

        #region Public
		public AppDelegate ()
		{
			errorIcon = new NSImage (NSBundle.MainBundle.PathForResource ("exclamation-red", "png", "Icons", ""));
			idleIcon = new NSImage (NSBundle.MainBundle.PathForResource ("status-new-idle", "png", "Icons", ""));
			connectedIcon = new NSImage (NSBundle.MainBundle.PathForResource ("status-new-connected", "png", "Icons", ""));
			scanningIcon = new NSImage (NSBundle.MainBundle.PathForResource ("hourglass", "png", "Icons", ""));

			connector = new Bridge ();

			// Registering Defaults.plist makes BoolForKey and StringForKey return the bundled
			// values for keys the user never set.
			var appDefaults = NSDictionary.FromFile(NSBundle.MainBundle.PathForResource("Defaults", "plist"));
			preferences.RegisterDefaults (appDefaults);
			preferences.Synchronize();

			// For example, version "1.2" with hash "abcdef123" becomes "1.2 (abcde)", and an empty
			// hash gives "1.2 ()".
			var versionNumber = (NSString)NSBundle.MainBundle.ObjectForInfoDictionary ("CFBundleVersion");
			var commitHash = (NSString)NSBundle.MainBundle.ObjectForInfoDictionary ("CommitHash");
			var commitHashString = "";
			if((string)commitHash != "") {
				commitHashString = commitHash.ToString ().Substring(0, 5);
			}

			_version = string.Format ("{0} ({1})", versionNumber, commitHashString);
			_appName = (string)(NSString)NSBundle.MainBundle.ObjectForInfoDictionary ("CFBundleName");
		}
		public static Logger log = NLog.LogManager.GetLogger("ThinkGearConnector");
		/// <summary>
		/// Static so MainWindow's About panel can read these without an instance; they stay empty
		/// until the delegate is constructed.
		/// </summary>
		private static string _version = "";
		private static string _appName = "";
		public static string Version {
			get {
				return _version;
			}
		}
		
		public static string AppName {
			get {
				return _appName;
			}
		}

	#endregion


		/// <summary>
		/// Handlers are attached before connector.Start so that no early headset or client event is
		/// missed, and UpdateAppState runs only after both menu items are looked up.
		/// </summary>
		public override void FinishedLaunching (NSObject notification)
		{

			log.Info("{0} v{1}", AppName, Version);
			log.Info("Started at {0}", DateTime.Now);
			
			// Passing -1 asks for a variable-length status item.
			menuBarItem = NSStatusBar.SystemStatusBar.CreateStatusItem (-1); // magic constant for variable length
			menuBarItem.HighlightMode = true;
			menuBarItem.Menu = statusMenu;
			
			// The port saved by HandleConnectorHeadsetConnected on an earlier run is handed back
			// to the connector.
			connector.HeadsetPortName = preferences.StringForKey(AppDelegate.DEFAULT_PORT);
			connector.ClientConnected += HandleConnectorClientConnected;
			connector.ClientDisconnected += HandleConnectorClientDisconnected;
			connector.HeadsetConnected += HandleConnectorHeadsetConnected;
			connector.HeadsetScanning += HandleConnectorHeadsetScanning;
			connector.HeadsetDisconnected += HandleConnectorHeadsetDisconnected;
			connector.HeadsetStatusNotification += HandleConnectorHeadsetStatusNotification;
			connector.HeadsetConnectionError += HandleConnectorHeadsetConnectionError;
			connector.ErrorCleared += HandleConnectorErrorCleared;
			
			// These tags must match the MenuItems values set on the items in the nib.
			statusMenuItem = statusMenu.ItemWithTag ((int)MenuItems.Status);
			retryMenuItem = statusMenu.ItemWithTag ((int)MenuItems.Retry);
			
			connector.Start (Bridge.DEFAULT_HOST, Bridge.DEFAULT_PORT);


			UpdateAppState();

			// Growl notifications
			GrowlApplicationBridge.WeakDelegate = this;
			if (preferences.BoolForKey(ENABLE_NOTIFICATIONS))
				GrowlApplicationBridge.Notify("Welcome to RalvoVia", "ThinkGear Connector has started.", "Info", null, 0, false, null);
		}
	
		public override void WillTerminate (NSNotification notification)
		{

			connector.Stop ();

			log.Info("Finished at {0}", DateTime.Now);
		}

		#region Event Handlers
		
		/// <summary>
		/// Only BatteryLow is logged, but any status event sets the state to Connected.
		/// </summary>
		private void HandleConnectorHeadsetStatusNotification (object sender, EventArgs e)
		{			StatusEventArgs args = (StatusEventArgs)e;

            switch (args.type) {
				case StatusEventArgs.StatusType.BatteryLow:
					log.Info("Battery is low.");
                    break;
            }
			// if we receive a status event, we know that we are definitively connected
			state = ConnectionStates.Connected;
			UpdateAppState();
		}
		
		private void HandleConnectorErrorCleared (object sender, EventArgs e)
		{
			// With clients still attached the icon goes back to Connected, otherwise to Idle; for
			// example, 2 clients gives Connected.
			state = numClients == 0 ? ConnectionStates.Idle : ConnectionStates.Connected;	
			UpdateAppState ();			
		}
		
		/// <summary>
		/// Error is the only state in which UpdateAppState shows the Retry item.
		/// </summary>
		private void HandleConnectorHeadsetConnectionError (object sender, EventArgs e)
		{
			ErrorEventArgs args = (ErrorEventArgs)e;
			if (preferences.BoolForKey(ENABLE_NOTIFICATIONS))
				GrowlApplicationBridge.Notify("Error", "Could not connect to MindWave.", "HeadsetError", null, 0, false, this);
			log.Info("Error received from connection: {0}", args.type.ToString ());
			state = ConnectionStates.Error;
			UpdateAppState ();
		}
		
		private void HandleConnectorHeadsetDisconnected (object sender, EventArgs e)
		{
			log.Info("Headset disconnected.");
			state = ConnectionStates.Idle;
			UpdateAppState ();
		}
		
		private void HandleConnectorHeadsetScanning (object sender, EventArgs e)
		{
			HeadsetEventArgs args = (HeadsetEventArgs)e;
			log.Info("Headset is scanning {0}", args.portName);
			state = ConnectionStates.Scanning;
			UpdateAppState ();
		}
		
		/// <summary>
		/// Saving the port means the next launch starts with this port as HeadsetPortName.
		/// </summary>
		private void HandleConnectorHeadsetConnected (object sender, EventArgs e)
		{
			HeadsetEventArgs args = (HeadsetEventArgs)e;
			log.Info("Headset connected on {0}", args.portName);
			preferences.SetString(args.portName, AppDelegate.DEFAULT_PORT);
			state = ConnectionStates.Connected;
			UpdateAppState ();
		}
		
		private void HandleConnectorClientDisconnected (object sender, EventArgs e)
		{
			log.Info("Client disconnected.");
			numClients--;
			UpdateAppState ();
		}
		
		private void HandleConnectorClientConnected (object sender, EventArgs e)
		{
			log.Info("Client connected.");
			numClients++;
			UpdateAppState ();
		}
		
		
		#endregion
		#region Actions
		
		/// <summary>
		/// This does not change state itself; the icon only changes when the connector raises
		/// ErrorCleared.
		/// </summary>
		[Export ("retryConnection:")]
		void retryConnection (NSMenuItem sender)
		{
			connector.ClearError ();
		}

		/// <summary>
		/// Only one Preferences window exists at a time; if one is already open, nothing happens.
		/// </summary>
		[Export ("openPreferences:")]
		void openPreferences (NSMenuItem sender)
		{
			if(mainWindowController == null) {
				// The app is activated first so that the new window comes to the front.
				NSApplication.SharedApplication.ActivateIgnoringOtherApps (true);
				mainWindowController = new MainWindowController ();
				mainWindowController.Window.MakeKeyAndOrderFront (this);

				// Disposing and clearing the controller on close lets the next openPreferences
				// build a fresh window.
				mainWindowController.Window.WillClose += (object c, EventArgs d) => {
					mainWindowController.Dispose ();
					mainWindowController = null;
				};
			}
		}

        [Export ("reportBug:")]
        void reportBug (NSMenuItem sender)
        {
			NSWorkspace.SharedWorkspace.OpenUrl(new NSUrl(SUPPORT_ISSUE_URL));
        }

        [Export ("openSupport:")]
        void openSupport (NSMenuItem sender)
        {
			NSWorkspace.SharedWorkspace.OpenUrl(new NSUrl(SUPPORT_URL));
        }
        #endregion
		#region Private
		/// <summary>
		/// Maps numClients to the status title (0 gives the "No connected applications" text, 1
		/// gives "1 connected application") and maps state to the icon, showing Retry only for
		/// Error.
		/// </summary>
		private void UpdateAppState ()
		{
			// Placeholder {0} is the state and {1} is the client count, regardless of their order
			// in the text.
			log.Debug ("UpdateAppState called with {1} client(s): {0}", state.ToString (), numClients);
			
			statusMenuItem.Title = numClients == 0 ? NOT_CONNECTED_STATUS : string.Format (CONNECTED_STATUS, numClients, numClients == 1 ? "" : "s");
			
			switch (state) {
				case ConnectionStates.Idle:
					menuBarItem.Image = idleIcon;
					retryMenuItem.Hidden = true;
					break;
				case ConnectionStates.Scanning:
					menuBarItem.Image = scanningIcon;
					retryMenuItem.Hidden = true;
					break;
				case ConnectionStates.Connected:
					menuBarItem.Image = connectedIcon;
					retryMenuItem.Hidden = true;
					break;
				case ConnectionStates.Error:
					menuBarItem.Image = errorIcon;
					retryMenuItem.Hidden = false;
					break;
			}
		}
		#endregion

		#region Enums and Constants

		/// <summary>
		/// Preference keys shared with MainWindow and the bundled Defaults.plist.
		/// </summary>
		public const string ENABLE_START_ON_BOOT = "enableStartOnBoot";

		public const string ENABLE_NOTIFICATIONS = "enableNotifications";

		public const string ENABLE_DEBUGGING = "enableDebugging";

		public const string DEFAULT_PORT = "defaultPort";
		
		public const string VERSION_NUMBER = "versionNumber";
		
		/// <summary>
		/// Tag values of the status menu items in the nib.
		/// </summary>
		public enum MenuItems
        {
			Status = 1,
			Retry = 2
		};

		public enum ConnectionStates
        {
			Idle,
			Scanning,
			Connected,
			Error
		};

		#endregion
	}
}
