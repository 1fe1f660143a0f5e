/*
 * Collects static helpers used across the application. They load and resize images for WPF, build
 * context-menu items and buttons, and format times and file sizes. They also open Explorer, map
 * keys to remote buttons, download text over HTTP and shut Windows down through Win32 calls. The
 * class keeps no state of its own. Shutdown goes through DoExitWin, which enables the shutdown
 * privilege on the process token before ExitWindowsEx is called. The image loaders catch every
 * exception and return null, so callers must treat null as a failed load.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Media.Animation;
using System.Windows.Media;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;

namespace MultiMediaCenter
{
  public static class Utility
  {
    #region P/Invoke

    /// <summary>
    /// Access and attribute flags for the token functions below. TOKEN_ADJUST_PRIVILEGES and
    /// TOKEN_QUERY are ORed together when the token is opened.
    /// </summary>
    internal const int SE_PRIVILEGE_ENABLED = 0x00000002;
    internal const int TOKEN_QUERY = 0x00000008;
    internal const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
    internal const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";

    // Wrapper function for kernel32.dll/GetCurrentProcess function.
    [DllImport("kernel32.dll", ExactSpelling = true)]
    internal static extern IntPtr GetCurrentProcess();

    // Wrapper function for kernel32.dll/CloseHandle function.
    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    internal static extern bool CloseHandle(IntPtr handle);

    // Wrapper function for advapi32.dll/OpenProcessToken function.
    [DllImport("advapi32.dll", SetLastError = true, ExactSpelling = true)]
    internal static extern bool OpenProcessToken(IntPtr h, int acc, ref IntPtr phtok);

    // Wrapper function for advapi32.dll/LookupPrivilegeValue function.
    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool LookupPrivilegeValue(string host, string name, ref long pluid);

    /// <summary>
    /// Laid out as a token-privileges block holding a single privilege: a count of 1, the privilege
    /// LUID and its attribute flags. Pack = 1 places the 8-byte Luid directly after the 4-byte
    /// Count.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct TokPriv1Luid
    {
      public int Count;
      public long Luid;
      public int Attr;
    }

    // Wrapper function for advapi32.dll/AdjustTokenPrivileges function.
    [DllImport("advapi32.dll", SetLastError = true, ExactSpelling = true)]
    internal static extern bool AdjustTokenPrivileges(IntPtr htok, bool disall, ref TokPriv1Luid newst, int len, IntPtr prev,
            IntPtr relen);

    /// <summary>
    /// Exit flags for ExitWindowsEx; only EWX_SHUTDOWN is passed anywhere in this class.
    /// </summary>
    internal const int EWX_LOGOFF = 0x00000000;
    internal const int EWX_SHUTDOWN = 0x00000001;
    internal const int EWX_REBOOT = 0x00000002;
    internal const int EWX_FORCE = 0x00000004;
    internal const int EWX_POWEROFF = 0x00000008;
    internal const int EWX_FORCEIFHUNG = 0x00000010;

    // Wrapper function for user32.dll/ExitWindows function.
    [DllImport("user32.dll", SetLastError = true, ExactSpelling = true)]
    internal static extern bool ExitWindowsEx(int flg, int rea);

    // Wrapper function for user32.dll/SetForegroundWindow function.
    [DllImport("user32.dll", SetLastError = true, ExactSpelling = true)]
    public static extern bool SetForegroundWindow(IntPtr handle);

    #endregion

    /// <summary>
    /// ExitWindowsEx needs the shutdown privilege enabled in this process token first. No return
    /// value here is checked, so a failure at any step is silent; the token handle is closed at
    /// the end.
    /// </summary>
    private static void DoExitWin(int flg)
    {
      TokPriv1Luid tp;
      IntPtr hproc = GetCurrentProcess();
      IntPtr htok = IntPtr.Zero;

      OpenProcessToken(hproc, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref htok);
      tp.Count = 1;
      tp.Luid = 0;
      tp.Attr = SE_PRIVILEGE_ENABLED;

      // Retrieve the Shutdown Privileges LUID.
      LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, ref tp.Luid);
      // Enables the privilege whose LUID was just looked up. The zero length and null pointers
      // mean the previous state is not returned.
      AdjustTokenPrivileges(htok, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);

      ExitWindowsEx(flg, 0);
      CloseHandle(htok);
    }

    /// <summary>
    /// Shuts down the computer.
    /// </summary>
    public static void Shutdown()
    {
      DoExitWin(EWX_SHUTDOWN);
    }


    /// <summary>
    /// Decodes the first frame of an image file and scales it so its height equals maxHeight,
    /// keeping the aspect ratio. Example: 4000×3000 with maxHeight 300 gives newWidth 4000*300/3000
    /// = 400, a scale of 0.1 on both axes. Integer division of the width can make scaleX slightly
    /// smaller than scaleY. Any failure, including a zero-height image, returns null.
    /// </summary>
    internal static BitmapSource LoadPhotoAsBitmapSource(string fileName, double maxHeight)
    {
      // Get photo image
      BitmapSource result = null;
      MemoryStream memStream = null;
      try
      {
        // The file is read fully into memory and closed before decoding begins.
        byte[] fileBytes = File.ReadAllBytes(fileName);
        memStream = new MemoryStream(fileBytes);
        BitmapDecoder bmpDec = BitmapDecoder.Create(memStream, BitmapCreateOptions.None, BitmapCacheOption.None);

        BitmapFrame img = bmpDec.Frames[0];

        TransformedBitmap bmp = new TransformedBitmap();
        bmp.BeginInit();

        bmp.Source = img;

        //Resize photo to match maximum height of item.
        int oldHeight = img.PixelHeight;
        int oldWidth = img.PixelWidth;
        int newHeight = (int)maxHeight;
        int newWidth = (img.PixelWidth * newHeight) / oldHeight;
        double scaleX = (double)newWidth / (double)oldWidth;
        double scaleY = (double)newHeight / (double)oldHeight;

        TransformGroup transforms = new TransformGroup();
        transforms.Children.Add(new ScaleTransform(scaleX, scaleY));

        bmp.Transform = transforms;

        bmp.EndInit();
        // Copying into a WriteableBitmap and freezing it makes the result independent of the
        // stream closed in finally, and usable from other threads.
        WriteableBitmap wb = new WriteableBitmap(bmp);
        wb.Freeze();
        result = wb;
      }
      catch (Exception)
      {
        // Do nothing
      }
      finally
      {
        if (memStream != null)
          memStream.Close();
      }
      return result;
    }

    /// <summary>
    /// Works like the height-only overload, but first turns the image by an orientation name
    /// compared case-insensitively. "left" rotates 90°, "right" 270° and "bottom" 180°. Any other
    /// value, including null, leaves the image unrotated.
    /// </summary>
    internal static BitmapSource LoadPhotoAsBitmapSource(string fileName, double maxWidth, double maxHeight, string orientation)
    {
      double rotation = 0;
      if (String.Compare(orientation, "left", true) == 0)
      {
        rotation = 90;
        // After a quarter turn the original height lies across the display, so it is limited by
        // maxWidth. The scale below is still computed from the unrotated pixel height.
        maxHeight = maxWidth;
      }
      if (String.Compare(orientation, "right", true) == 0)
      {
        rotation = 270;
        maxHeight = maxWidth;
      }
      if (String.Compare(orientation, "bottom", true) == 0)
      {
        rotation = 180;
      }

      // Get photo image
      BitmapSource result = null;
      MemoryStream memStream = null;
      try
      {
        byte[] fileBytes = File.ReadAllBytes(fileName);
        memStream = new MemoryStream(fileBytes);
        BitmapDecoder bmpDec = BitmapDecoder.Create(memStream, BitmapCreateOptions.None, BitmapCacheOption.None);

        BitmapFrame img = bmpDec.Frames[0];

        TransformedBitmap bmp = new TransformedBitmap();
        bmp.BeginInit();

        bmp.Source = img;


        //Resize photo to match maximum height of item.
        int oldHeight = img.PixelHeight;
        int oldWidth = img.PixelWidth;
        int newHeight = (int)maxHeight;
        int newWidth = (img.PixelWidth * newHeight) / oldHeight;
        double scaleX = (double)newWidth / (double)oldWidth;
        double scaleY = (double)newHeight / (double)oldHeight;

        TransformGroup transforms = new TransformGroup();
        // TransformedBitmap accepts only rotations by multiples of 90°, which is all three cases
        // produce. The rotation is added before the scale, around a centre computed with integer
        // division.
        if (rotation > 0)
        {
          // Rotate
          double rectCenterX = (double)(img.PixelWidth / 2);
          double rectCenterY = (double)(img.PixelHeight / 2);
          RotateTransform rt = new RotateTransform(rotation, rectCenterX, rectCenterY);
          transforms.Children.Add(rt);
        }
        transforms.Children.Add(new ScaleTransform(scaleX, scaleY));

        bmp.Transform = transforms;

        bmp.EndInit();
        WriteableBitmap wb = new WriteableBitmap(bmp);
        wb.Freeze();
        result = wb;
      }
      catch (Exception)
      {
        // Do nothing
      }
      finally
      {
        if (memStream != null)
        {
          memStream.Close();
          memStream.Dispose();
        }
      }
      return result;
    }

    internal static BitmapImage LoadImage(string path, BitmapScalingMode quality)
    {
      try
      {
        BitmapImage result = new BitmapImage();
        // OnLoad reads the whole image during EndInit, so the file is not held open afterwards.
        result.CacheOption = BitmapCacheOption.OnLoad;
        result.BeginInit();
        result.UriSource = new Uri(path);
        // Low quality decodes straight to 200 pixels wide, with the height following the aspect
        // ratio; other modes decode at full size. Any failure, such as a bad path or an unreadable
        // file, returns null.
        if (quality == BitmapScalingMode.LowQuality)
        {
          result.DecodePixelWidth = 200;
        }
        RenderOptions.SetBitmapScalingMode(result, quality);

        result.EndInit();
        result.Freeze();
        return result;
      }
      catch (Exception)
      {
        // Do nothing
        return null;
      }
    }

    public static BitmapImage ConvertBitmapToBitmapImage(System.Drawing.Bitmap b)
    {
      BitmapImage bmi = new BitmapImage();
      MemoryStream strm = new MemoryStream();
      // The drawing bitmap is round-tripped through PNG. Save leaves the stream positioned at its
      // end, so it must be rewound or the decoder would read nothing.
      b.Save(strm, System.Drawing.Imaging.ImageFormat.Png);
      strm.Position = 0;
      bmi.BeginInit();
      bmi.StreamSource = strm;
      bmi.EndInit();
      return bmi;
    }

    public static ContextMenu GetContextMenu()
    {
      ContextMenu mnuContext = new ContextMenu();
      mnuContext.Opacity = 0.95;
      mnuContext.Background = new RadialGradientBrush(Color.FromRgb(217, 226, 250), Color.FromRgb(200, 209, 233));
      return mnuContext;
    }

    public static void ContextMenuAddSpacer(ContextMenu contextMenu)
    {
      // A menu item whose header is a dark label 0.7 units high, so it shows as a thin separator
      // line while still being an ordinary entry in Items.
      MenuItem spacer = new MenuItem();
      Label spacerLabel = new Label();
      spacerLabel.Height = 0.7;
      spacerLabel.Background = new SolidColorBrush(Color.FromRgb(5, 5, 5));
      spacer.Header = spacerLabel;

      contextMenu.Items.Add(spacer);
    }

    public static MenuItem MakeMenuItem(string title)
    {
      MenuItem mnu = new MenuItem();
      mnu.Header = title;
      return mnu;
    }

    public static string MillisecondsToDisplayString(double milliseconds)
    {
      var time = TimeSpan.FromMilliseconds(milliseconds);
      // Hours is only the hours part of the TimeSpan, so whole days are dropped. Example:
      // 3,725,000 ms gives "1:02:05", while 90,000,000 ms (25 h) gives "1:00:00".
      return string.Format("{0}:{1:00}:{2:00}", time.Hours, time.Minutes, time.Seconds);
    }

    public static void RemoveSelectedIndexFromListBox(ListBox listBox)
    {
      // Keeps the selection at the same position after removal, or moves it to the one before when
      // the last item was removed. Example: with three items and index 2 selected, two remain, so
      // index 1 is selected. Removing the only item leaves no selection, and nothing happens when
      // nothing is selected.
      int selectedIndex = listBox.SelectedIndex;
      if (selectedIndex >= 0)
      {
        listBox.Items.RemoveAt(selectedIndex);

        if (listBox.Items.Count > selectedIndex)
        {
          listBox.SelectedIndex = selectedIndex;
        }
        else if (listBox.Items.Count > 0)
        {
          listBox.SelectedIndex = selectedIndex - 1;
        }
      }
    }
    public static Button GetMMCButton(string content)
    {
      Button result = new Button();

      // FindResource throws if ButtonStyleNormal cannot be found in the application's resources.
      result.Style = (Style)Application.Current.FindResource("ButtonStyleNormal");
      result.Content = content;

      return result;
    }

    /// <summary>
    /// Fits the image inside newWidth by maxHeight, keeping its aspect ratio. Width is tried first,
    /// and height takes over if the result is too tall. Example: 4000×3000 with newWidth 800 and
    /// maxHeight 500 gives height 600, too tall. Width then becomes 4000*500/3000 = 666 and height
    /// 500.
    /// </summary>
    public static void ResizeImage(string originalFile, string newFile, int newWidth, int maxHeight)
    {
      // Store original
      byte[] bytes = File.ReadAllBytes(originalFile);
      MemoryStream stream = new MemoryStream(bytes);
      System.Drawing.Image fullSizeImage = System.Drawing.Image.FromStream(stream);

      int newHeight = fullSizeImage.Height * newWidth / fullSizeImage.Width;
      if (newHeight > maxHeight)
      {
        // Resize with height instead
        newWidth = fullSizeImage.Width * maxHeight / fullSizeImage.Height;
        newHeight = maxHeight;
      }

      // The thumbnail is created before the source and its stream are disposed.
      var newImage = fullSizeImage.GetThumbnailImage(newWidth, newHeight, null, IntPtr.Zero);
      fullSizeImage.Dispose();
      fullSizeImage = null;
      stream.Dispose();

      // Save resized picture
      using (newImage)
        newImage.Save(newFile);
    }

    public static string FormatBytesToDisplayFileSize(long fileSize)
    {
      // Limits are inclusive and kilobytes use integer division. Example: 1024 gives "1024 bytes",
      // 1025 gives "1 kb", 1048576 gives "1024 kb" and 1572864 gives "1.5 mb".
      if (fileSize <= 1024) return string.Format("{0} {1}", fileSize, "bytes");
      if (fileSize <= 1048576) return string.Format("{0} {1}", fileSize / 1024, "kb");
      if (fileSize <= 1073741824) return string.Format("{0:0.0} {1}", fileSize / 1048576f, "mb");

      return string.Format("{0:0.0} {1}", fileSize / 1073741824f, "gb");
    }

    public static void OpenFolder(string folderName)
    {
      System.Diagnostics.Process syscap = new System.Diagnostics.Process();
      syscap.StartInfo.FileName = "explorer.exe";
      // Double quotes are removed and the path is wrapped in quotes, so a folder name with spaces
      // reaches Explorer as one argument. A null name becomes an empty quoted argument.
      syscap.StartInfo.Arguments = "\"" + (folderName ?? string.Empty).Replace("\"", string.Empty) + "\"";
      syscap.Start();
    }

    /// <summary>
    /// Only the arrow keys and Escape map to buttons, with Escape acting as Back; every other key
    /// yields None.
    /// </summary>
    public static RemoteControl.MediaCenterButton ConvertKeyToMediaCenterButton(Key key)
    {
      switch (key)
      {
        case Key.Up:
          return RemoteControl.MediaCenterButton.Up;
        case Key.Down:
          return RemoteControl.MediaCenterButton.Down;
        case Key.Left:
          return RemoteControl.MediaCenterButton.Left;
        case Key.Right:
          return RemoteControl.MediaCenterButton.Right;
        case Key.Escape:
          return RemoteControl.MediaCenterButton.Back;
        default:
          return RemoteControl.MediaCenterButton.None;
      }
    }

    public static string LoadUrlAsText(string url)
    {
      return LoadUrlAsText(url, System.Text.Encoding.UTF8);
    }

    /// <summary>
    /// The response is decoded with the given encoding, whatever charset the server declares. Any
    /// HTTP or network error is thrown to the caller; the reader and response are closed either
    /// way.
    /// </summary>
    public static string LoadUrlAsText(string url, System.Text.Encoding encoding)
    {
      // WebRequest.Create picks the request type from the URL scheme, and only http and https
      // produce an HttpWebRequest. The caller must therefore pass an http or https address for
      // this cast to succeed.
      var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
      using (var response = (System.Net.HttpWebResponse)request.GetResponse())
      using (System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream(), encoding))
      {
        return reader.ReadToEnd();
      }
    }

    public static string StripIllegalCharactersFromFileName(string fileName)
    {
      var result = string.Empty;

      foreach (var item in fileName.ToCharArray())
      {
        // A character is kept when its upper-case form is a Latin letter, one of the listed
        // accented letters, a digit, an underscore, a hyphen or a space; the original case is kept
        // in the output. Example: "My File (1).mp3" becomes "My File 1mp3".
        if ("ABCDEFGHIJKLMNOPQRSTUVWXYZÆØÅÖÄ0123456789_- ".Contains(item.ToString().ToUpper()))
        {
          result += item.ToString();
        }
      }

      return result;
    }

    public static bool IsUrl(string fileOrUrl)
    {
      // Makes a case-insensitive prefix check for http:, https: and mms:. Anything else, such as a
      // local path, counts as a file, and a null argument throws.
      if(fileOrUrl.ToLower().StartsWith("http:") ||
        fileOrUrl.ToLower().StartsWith("https:") ||
        fileOrUrl.ToLower().StartsWith("mms:"))
      {
        return true;
      }

      return false;
    }
  }
}
