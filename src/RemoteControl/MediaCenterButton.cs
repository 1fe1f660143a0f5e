namespace MultiMediaCenter.RemoteControl
{
  /// <summary>
  /// The buttons that the pages act on. None is first, so a field never set compares equal to
  /// it.
  /// </summary>
  public enum MediaCenterButton
  {
    None,
    Back,
    Clear,
    Digit0,
    Digit1,
    Digit2,
    Digit3,
    Digit4,
    Digit5,
    Digit6,
    Digit7,
    Digit8,
    Digit9,
    Up,
    Down,
    Left,
    Right,
    Enter,
    Space,
    Play,
    Pause,
    Stop,
    FastForward,
    Rewind,
    NextTrack,
    PreviousTrack,
    VolumeUp,
    VolumeDown,
    VolumeMute
  }

  /// <summary>
  /// Where a button press came from; keys, media keys and the remote all arrive as keys.
  /// </summary>
  public enum InputDevice
  {
    Key
  }
}
