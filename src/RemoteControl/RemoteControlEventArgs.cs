/*
 * Carries the pressed media-center button and the input device it came from to
 * RemoteControlDeviceEventHandler subscribers; both can be reassigned after construction.
 */
using System;

namespace MultiMediaCenter.RemoteControl
{
  public class RemoteControlEventArgs : EventArgs
  {
    MediaCenterButton _buttonPressed;
    InputDevice _device;

    public RemoteControlEventArgs(MediaCenterButton buttonPressed, InputDevice device)
    {
      _buttonPressed = buttonPressed;
      _device = device;
    }

    public MediaCenterButton Button
    {
      get { return _buttonPressed; }
      set { _buttonPressed = value; }
    }

    public InputDevice Device
    {
      get { return _device; }
      set { _device = value; }
    }
  }
}
