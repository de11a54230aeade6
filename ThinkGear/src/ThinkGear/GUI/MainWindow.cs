using System;
using System.Drawing;
using MonoMac.Foundation;
using MonoMac.AppKit;
using ThinkGear.Libraries;

namespace ThinkGear.GUI
{
    [Register("MainWindow")]
    public class MainWindow : NSWindow
    {
        #region Views

        [Connect ("aboutView")]
        private NSView aboutView { get { return (NSView) GetNativeField ("aboutView"); } set { SetNativeField ("aboutView", value); } }

        [Connect ("defaultView")]
        private NSView defaultView { get { return (NSView) GetNativeField ("defaultView"); } set { SetNativeField ("defaultView", value); } }


        [Connect ("generalView")]
        private NSView generalView { get { return (NSView) GetNativeField ("generalView"); } set { SetNativeField ("generalView", value); } }


        [Connect ("troubleshootingView")]
        private NSView troubleshootingView { get { return (NSView) GetNativeField ("troubleshootingView"); } set { SetNativeField ("troubleshootingView", value); } }


        #endregion

        private enum GeneralPreferenceFields
        {
            LoadOnStartup = 1,
            EnableDebug = 2,
            EnableNotifications = 3,
            PortName = 4
        };

        private enum AboutPreferenceFields
        {
            AppName = 1,
            AppVersion = 2
        };

        public MainWindow(IntPtr handle) : base (handle)
        {
            Initialize ();
        }

        [Export ("initWithCoder:")]
        public MainWindow(NSCoder coder) : base (coder)
        {
            Initialize ();
        }

        private NSUserDefaults preferences;

        void Initialize ()
        {
            preferences = NSUserDefaults.StandardUserDefaults;

            this.WillClose += (object c, EventArgs d) => {
                preferences.Synchronize ();
            };
        }

        public override void BecomeKeyWindow ()
        {
            base.BecomeKeyWindow ();

            // default when we come to life should be open to
            // General as that's what people usually
            // want to see when they open prefs
            if (ContentView == defaultView) {
                generalSelected (null);
            }
        }
        #region Actions

        [Export ("generalSelected:")]
        void generalSelected (NSToolbarItem sender)
        {
            if(ContentView == generalView) {
                return;
            }

            var launchButton = (NSButton) generalView.ViewWithTag((int)GeneralPreferenceFields.LoadOnStartup);
            var debugButton = (NSButton) generalView.ViewWithTag((int)GeneralPreferenceFields.EnableDebug);
            var notificationsButton = (NSButton) generalView.ViewWithTag((int)GeneralPreferenceFields.EnableNotifications);

            debugButton.State = preferences.BoolForKey(AppDelegate.ENABLE_DEBUGGING) 
                                    ? NSCellStateValue.On 
                                    : NSCellStateValue.Off;
            notificationsButton.State = preferences.BoolForKey(AppDelegate.ENABLE_NOTIFICATIONS) 
                                    ? NSCellStateValue.On 
                                    : NSCellStateValue.Off;

            var isLoginItem = LSSharedFileList.FindInLoginItems (NSBundle.MainBundle.BundlePath) != IntPtr.Zero;
            if (isLoginItem) {
                if (preferences.BoolForKey(AppDelegate.ENABLE_START_ON_BOOT) == false) {
                    preferences.SetBool(true, AppDelegate.ENABLE_START_ON_BOOT);
                }
                launchButton.State = NSCellStateValue.On;
            } else {
                if (preferences.BoolForKey(AppDelegate.ENABLE_START_ON_BOOT) != false) {
                    preferences.SetBool(false, AppDelegate.ENABLE_START_ON_BOOT);
                }
                launchButton.State = NSCellStateValue.Off;
            }

            var portDropdown = (NSPopUpButton)generalView.ViewWithTag((int)GeneralPreferenceFields.PortName);
            portDropdown.RemoveAllItems();
            portDropdown.AddItems(new string[]{"/Dev/tty.MindWaveMobile-SPPDev", "/dev/tty.MindSet-DevB", "/dev/tty.MindWave"});

            ResizeForView(generalView);
        }

        [Export ("aboutSelected:")]
        void aboutSelected (NSToolbarItem sender)
        {
            var appNameView = (NSTextField) aboutView.ViewWithTag((int)AboutPreferenceFields.AppName);
            var versionView = (NSTextField) aboutView.ViewWithTag((int)AboutPreferenceFields.AppVersion);
            appNameView.StringValue = AppDelegate.AppName;
            versionView.StringValue = "v" + AppDelegate.Version;

            if(ContentView == aboutView) {
                return;
            }

            ResizeForView(aboutView);
        }

        [Export ("troubleshootingSelected:")]
        void troubleshootingSelected (NSToolbarItem sender)
        {
            if(ContentView == troubleshootingView) {
                return;
            }

            ResizeForView(troubleshootingView);
        }

        [Export ("checkboxPressed:")]
        void checkboxPressed (NSButton sender)
        {
            if (preferences == null) {
                return;
            }

            string preferenceKey = null;

            var fieldId = (GeneralPreferenceFields)sender.Tag;
            switch (fieldId) {
            case GeneralPreferenceFields.EnableDebug:
                preferenceKey = AppDelegate.ENABLE_DEBUGGING;
                break;
            case GeneralPreferenceFields.EnableNotifications:
                preferenceKey = AppDelegate.ENABLE_NOTIFICATIONS;
                break;
            case GeneralPreferenceFields.LoadOnStartup:
            {
                preferenceKey = AppDelegate.ENABLE_START_ON_BOOT;
                // Other code will actually turn on/off the checkbox on the General preferences panel based
                // on whether this notation is really on or off.
                switch(sender.State)
                {
                        case NSCellStateValue.On:
                            AppDelegate.log.Info("Adding {0} to login items.", NSBundle.MainBundle.BundlePath);
                            LSSharedFileList.AddToLoginItems(NSBundle.MainBundle.BundlePath);
                            break;
                        case NSCellStateValue.Off:
                            AppDelegate.log.Info("Removing {0} from login items.", NSBundle.MainBundle.BundlePath);
                            LSSharedFileList.RemoveFromLoginItems(NSBundle.MainBundle.BundlePath);
                            break;
                }
                break;
            }
            default:
                break;
            }

            if (preferenceKey != null) {
                switch (sender.State) {
                case NSCellStateValue.Off:
                    preferences.SetBool(false, preferenceKey);
                    break;
                case NSCellStateValue.On:
                    preferences.SetBool(true, preferenceKey);
                    break;
                }
            }
        }
        #endregion

        // Resizes the window to fit the view we are about to display.
        void ResizeForView (NSView view)
        {
            var newFrame = this.ContentRectFor (new RectangleF (this.Frame.Location, this.Frame.Size));

            var windowOrigin = new PointF (newFrame.Location.X, newFrame.Location.Y + newFrame.Height);
            // Get the origin of the new view. We want the new view to line up at the top of the window
            var newViewOrigin = new PointF (windowOrigin.X, windowOrigin.Y - view.Bounds.Height);

            // build the window and view sizes
            var newWindowSize = new RectangleF (newViewOrigin, view.Bounds.Size);

            // now find out what the new window's frame needs to be based on its new content size
            var newWindowFrame = this.FrameRectFor (newWindowSize);

            // Get the old view so we can preserve a refenence to it momentarily
            var oldWindowRect = this.Frame;
            var oldView = this.ContentView;

            // Hide the views while we're resizing the window frame
            // (for situations where the window is sizing from a small to a large view)
            this.ContentView.Hidden = true;

            // Set the new frame and display the new view
            this.SetFrame(newWindowFrame, true, true);
            this.ContentView = view;
            this.ContentView.Hidden = false;

            // Align the old view to the newly rendered view
            oldView.Frame = this.ContentRectFor (oldWindowRect);
       }
    }
}
