/*
 * Hosts every page in a borderless, maximized window and passes Windows messages to the remote
 * control device. The constructor hands the window to StateNavigator, which shows the main menu.
 * Once the window has loaded, a hook copies each window message into a Windows Forms Message for
 * the device to process. Pages register their remote button handler through
 * AddRemoteButtonPressedEvent, and only the latest one stays subscribed.
 */
namespace MultiMediaCenter
{
    using System;
    using System.Windows;
    using System.Windows.Interop;
    using MultiMediaCenter.RemoteControl;

    /// <summary>
    /// Interaction logic for WindowMain.xaml
    /// </summary>
    public partial class WindowMain : Window
    {
        public WindowMain()
        {
            this.InitializeComponent();
            this.WindowStyle = System.Windows.WindowStyle.None;
            this.WindowState = System.Windows.WindowState.Maximized;
            StateNavigator.Initialize(this);
        }

        private void Window1_Loaded(object sender, RoutedEventArgs e)
        {
            var handle = new WindowInteropHelper(this).Handle;
            var source = HwndSource.FromHwnd(handle);
            source.AddHook(this.WndProc);
            Utility.SetForegroundWindow(handle);
            this.Title = "Multi Media Center 0.1";
        }

        /// <summary>
        /// Always returns zero; whether a message counts as handled is left to ProcessMessage
        /// through the handled flag.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            System.Windows.Forms.Message m = new System.Windows.Forms.Message();
            m.HWnd = hwnd;
            m.Msg = msg;
            m.WParam = wParam;
            m.LParam = lParam;
            _remote.ProcessMessage(m, ref handled);
            return IntPtr.Zero;
        }

        private RemoteControlDevice _remote = new RemoteControlDevice();

        /// <summary>
        /// Remembers the subscribed handler so that the next call can unsubscribe it.
        /// </summary>
        private RemoteControlDevice.RemoteControlDeviceEventHandler _lastRemoteButtonPressedHandler;
        public void AddRemoteButtonPressedEvent(RemoteControlDevice.RemoteControlDeviceEventHandler handler)
        {
            if (_lastRemoteButtonPressedHandler != null)
            {
                _remote.ButtonPressed -= _lastRemoteButtonPressedHandler;
            }
            _remote.ButtonPressed += handler;
            _lastRemoteButtonPressedHandler = handler;
        }
    }
}
