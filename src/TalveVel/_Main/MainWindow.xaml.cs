/*
 * Main application window. On load it fills the store, manager and log views. It then starts a
 * 10-minute timer, hooks window messages, adds a tray icon, starts ControllerThread and starts the
 * pipe server. Each timer tick either closes the app after two hours without a recorded action or
 * silently refreshes the store and manager lists. A normal close only hides the window. A real
 * close happens only through the paths that set isClosePosted first: the idle timer, the tray
 * menu's quit item, or the WM_CLOSE_POSTED message. After a real close, Window_Closed stops the
 * thread and timer and shuts the application down.
 */
using TalveVel._Store;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using norveRio;

namespace TalveVel
{
    namespace _Main
    {
        //==============================================================
        //==============================================================
        //==============================================================
        public partial class MainWindow : Window
        {
            //==========================================================
            //==========================================================
            //==========================================================
            //==========================================================
            //==========================================================
            //==========================================================
            const uint WM_CLOSE_POSTED = 0x6207;
            const uint WM_SHOW = 0x6208;

            /// <summary>
            /// Set in the constructor; StoreControl reaches sibling controls through this static
            /// reference.
            /// </summary>
            public static MainWindow mainWindow;
            DispatcherTimer dispatcherTimer;
            /// <summary>
            /// Tells Window_Closing whether to really close or only hide, and must be set to true
            /// before calling Close.
            /// </summary>
            bool isClosePosted = false;
            /// <summary>
            /// Millisecond reading of wCommon.getTimerMs at the last user action, compared against
            /// on every timer tick.
            /// </summary>
            int lastActionTime;
            wNotifyIcon notifyIcon;

            //==========================================================
            public MainWindow()
            {
                mainWindow = this;

                InitializeComponent();
            }

            //==========================================================
            private void Window_Loaded(object sender, RoutedEventArgs e)
            {
                // Prepends App.id and appends a fixed suffix to the title set in XAML.
                this.Title = App.id + " - " + this.Title + " (Ver 2)";

                // Passes the real sender and args, so StoreControl shows a message box if this
                // first load fails, unlike timer refreshes.
                this.storeControl.refreshButton_Click(sender, e);
                this.managerControl.refreshButton_Click(sender, e);
                this.logControl.refreshDateButton_Click(sender, e);
                // Starts the idle clock at load, so the two-hour limit counts from startup until
                // the first action.
                this.updateLastActionTime();

                dispatcherTimer = new DispatcherTimer();
                dispatcherTimer.Interval = TimeSpan.FromMinutes(10);
                dispatcherTimer.Tick += delegate 
                {
                    // 2 * 3600000 ms is two hours; because ticks come every 10 minutes, the close
                    // lands between 2:00 and 2:10 after the last action.
                    if (wCommon.getTimerMs() - lastActionTime >= 2 * 3600000)
                    {
                        this.isClosePosted = true;
                        this.Close();
                        return;
                    }

                    // Null sender and args make a failed background refresh silent.
                    this.storeControl.refreshButton_Click(null, null);
                    this.managerControl.refreshButton_Click(null, null);
                };
                dispatcherTimer.Start();

                // The window handle exists only once the window is loaded, so the message hook is
                // added here and not in the constructor.
                HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(this.WndProc);

                // The tray menu has a header entry, a separator and a quit item; quit goes through
                // isClosePosted so Window_Closing lets the close proceed.
                this.notifyIcon = new wNotifyIcon(this, wCommon.resourceAbsolutePath + "icon.ico", "TalveVel",
                    new wNotifyIcon.Menu[] 
                    {
                        new wNotifyIcon.Menu()
                        {
                            iconResourceAbsolutePath = wCommon.resourceAbsolutePath + "icon.ico",
                            title = "TalveVel",
                        },
                        new wNotifyIcon.Menu()
                        {
                            isSeparator = true,
                        },
                        new wNotifyIcon.Menu()
                        {
                            title = "종료(&Q)",
                            eventHandler = delegate
                            {
                                this.isClosePosted = true;
                                this.Close();
                            },
                        },
                    });

                ControllerThread.start();

                App.pipeServerStart();
            }

            //==========================================================
            private void Window_Closing(object sender, CancelEventArgs e)
            {
                // Closing without the flag is cancelled and the window is hidden, leaving the app
                // running in the tray.
                if (!this.isClosePosted)
                {
                    this.Hide();
                    e.Cancel = true;
                }
                else
                {
                    // Removes the tray icon only on a real close, since the hidden window still
                    // needs it.
                    this.notifyIcon?.Dispose();
                }
            }

            //==========================================================
            private void Window_Closed(object sender, EventArgs e)
            {
                ControllerThread.stop();
                this.dispatcherTimer?.Stop();
                // Closing this window ends the whole application.
                Application.Current.Shutdown();
            }

            //==========================================================
            private IntPtr WndProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, ref bool isHandled)
            {
                switch ((uint)msg)
                {
                    case WM_CLOSE_POSTED:
                    {
                        this.isClosePosted = true;
                        this.Close();
                        // Only the close message is marked handled; WM_SHOW still passes on to
                        // default handling.
                        isHandled = true;
                        break;
                    }
                    case WM_SHOW:
                    {
                        this.Show();
                        this.Activate();
                        break;
                    }
                }

                // The return value is always zero, whatever the message.
                return IntPtr.Zero;
            }

            //==========================================================
            private void topTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                // Switching tabs counts as user activity and pushes back the idle close.
                this.updateLastActionTime();

                if (this.topTabControl.SelectedItem == this.updateHistoryTab)
                {
                    // A set Source means the history page was already requested, so it loads only
                    // the first time the tab is picked.
                    if (this.updateHistoryBrowser.Source != null)
                    {
                        return;
                    }

                    wWebBrowser.setFeatureBrowserEmulation(0);
                    wWebBrowser.hideScriptErrors(this.updateHistoryBrowser, true);
                    // Builds the history page address from the most recently used domain in
                    // App.domainSet.
                    this.updateHistoryBrowser.Navigate("http://" + App.domainSet.lastDomain + "/Home/History");
                }
            }

            //==========================================================
            public void updateLastActionTime()
            {
                this.lastActionTime = wCommon.getTimerMs();
            }
        }
    }
}
