using System.Collections.Generic;
using System.Windows.Forms;

namespace MultiMediaCenter.RemoteControl
{
  /// <summary>
  /// Turns the window's key and application command messages into button presses. A Media
  /// Center remote sends its keys as these messages too.
  /// </summary>
  public class RemoteControlDevice
  {
    public delegate void RemoteControlDeviceEventHandler(object sender, RemoteControlEventArgs e);

    public event RemoteControlDeviceEventHandler ButtonPressed;

    private const int WM_KEYDOWN = 0x0100;
    private const int WM_APPCOMMAND = 0x0319;
    private const int FAPPCOMMAND_MASK = 0xF000;

    private static readonly Dictionary<int, MediaCenterButton> _keys = new Dictionary<int, MediaCenterButton>()
    {
      { (int)Keys.Left, MediaCenterButton.Left },
      { (int)Keys.Up, MediaCenterButton.Up },
      { (int)Keys.Right, MediaCenterButton.Right },
      { (int)Keys.Down, MediaCenterButton.Down },
      { (int)Keys.Return, MediaCenterButton.Enter },
      { (int)Keys.Space, MediaCenterButton.Space },
      { (int)Keys.Back, MediaCenterButton.Back },
      { (int)Keys.Escape, MediaCenterButton.Clear }
    };

    private static readonly Dictionary<int, MediaCenterButton> _appCommands = new Dictionary<int, MediaCenterButton>()
    {
      { 1, MediaCenterButton.Back },           // APPCOMMAND_BROWSER_BACKWARD
      { 8, MediaCenterButton.VolumeMute },     // APPCOMMAND_VOLUME_MUTE
      { 9, MediaCenterButton.VolumeDown },     // APPCOMMAND_VOLUME_DOWN
      { 10, MediaCenterButton.VolumeUp },      // APPCOMMAND_VOLUME_UP
      { 11, MediaCenterButton.NextTrack },     // APPCOMMAND_MEDIA_NEXTTRACK
      { 12, MediaCenterButton.PreviousTrack }, // APPCOMMAND_MEDIA_PREVIOUSTRACK
      { 13, MediaCenterButton.Stop },          // APPCOMMAND_MEDIA_STOP
      { 14, MediaCenterButton.Space },         // APPCOMMAND_MEDIA_PLAY_PAUSE
      { 46, MediaCenterButton.Play },          // APPCOMMAND_MEDIA_PLAY
      { 47, MediaCenterButton.Pause },         // APPCOMMAND_MEDIA_PAUSE
      { 49, MediaCenterButton.FastForward },   // APPCOMMAND_MEDIA_FAST_FORWARD
      { 50, MediaCenterButton.Rewind }         // APPCOMMAND_MEDIA_REWIND
    };

    public RemoteControlDevice()
    {
    }

    /// <summary>
    /// Raises ButtonPressed for a known key or command; handled is set only for the commands, so
    /// key presses still reach WPF.
    /// </summary>
    public void ProcessMessage(Message m, ref bool handled)
    {
      MediaCenterButton button = MediaCenterButton.None;
      if (m.Msg == WM_KEYDOWN)
      {
        int key = (int)m.WParam.ToInt64();
        if (key >= (int)Keys.D0 && key <= (int)Keys.D9)
          button = MediaCenterButton.Digit0 + (key - (int)Keys.D0);
        else if (key >= (int)Keys.NumPad0 && key <= (int)Keys.NumPad9)
          button = MediaCenterButton.Digit0 + (key - (int)Keys.NumPad0);
        else
          _keys.TryGetValue(key, out button);
      }
      else if (m.Msg == WM_APPCOMMAND)
      {
        // The command is the high word of lParam without the device bits.
        int command = (int)((m.LParam.ToInt64() >> 16) & 0xFFFF) & ~FAPPCOMMAND_MASK;
        if (_appCommands.TryGetValue(command, out button))
          handled = true;
      }

      if (button != MediaCenterButton.None && ButtonPressed != null)
      {
        ButtonPressed(this, new RemoteControlEventArgs(button, InputDevice.Key));
      }
    }
  }
}
