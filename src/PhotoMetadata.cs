using System;
using System.Globalization;
using System.Windows.Media.Imaging;

namespace MultiMediaCenter
{
  /// <summary>
  /// The EXIF orientation values by the side that the picture's top is turned to; Left, Right and
  /// Bottom are the ones that Utility.LoadPhotoAsBitmapSource turns upright.
  /// </summary>
  public enum PhotoOrientation
  {
    Top = 1,
    TopMirrored = 2,
    Bottom = 3,
    BottomMirrored = 4,
    RightMirrored = 5,
    Left = 6,
    LeftMirrored = 7,
    Right = 8
  }

  /// <summary>
  /// A photo's EXIF details, read through WPF's metadata queries; each value is null when the
  /// photo lacks it or has no metadata at all.
  /// </summary>
  public class PhotoMetadata
  {
    public decimal? ExposureTime { get; private set; }
    public decimal? LensAperture { get; private set; }
    public ushort? IsoSpeed { get; private set; }
    public string CreationSoftware { get; private set; }
    public string CameraModel { get; private set; }
    public DateTime? DateImageTaken { get; private set; }
    public uint? Width { get; private set; }
    public uint? Height { get; private set; }
    public PhotoOrientation? Orientation { get; private set; }

    public PhotoMetadata(BitmapMetadata metadata)
    {
      if (metadata == null)
        return;

      // A JPEG keeps its EXIF block in the APP1 segment; a TIFF holds it directly.
      string ifd = Query(metadata, "/app1/ifd") != null ? "/app1/ifd" : "/ifd";
      this.ExposureTime = Read(metadata, ifd + "/exif/{ushort=33434}", RationalToDecimal);
      this.LensAperture = Read(metadata, ifd + "/exif/{ushort=33437}", RationalToDecimal);
      this.IsoSpeed = Read(metadata, ifd + "/exif/{ushort=34855}", Convert.ToUInt16);
      this.Width = Read(metadata, ifd + "/exif/{ushort=40962}", Convert.ToUInt32);
      this.Height = Read(metadata, ifd + "/exif/{ushort=40963}", Convert.ToUInt32);
      this.Orientation = Read(metadata, ifd + "/{ushort=274}", value => (PhotoOrientation)Convert.ToUInt16(value));
      this.CreationSoftware = ReadText(metadata, ifd + "/{ushort=305}");
      this.CameraModel = ReadText(metadata, ifd + "/{ushort=272}");
      this.DateImageTaken = Read(metadata, ifd + "/exif/{ushort=36867}",
        value => DateTime.ParseExact(ReadText(value), "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture));
    }

    private static object Query(BitmapMetadata metadata, string query)
    {
      try
      {
        return metadata.GetQuery(query);
      }
      catch (Exception)
      {
        // Some formats support no queries at all.
        return null;
      }
    }

    private static T? Read<T>(BitmapMetadata metadata, string query, Func<object, T> convert) where T : struct
    {
      object value = Query(metadata, query);
      try
      {
        return value == null ? (T?)null : convert(value);
      }
      catch (Exception)
      {
        return null;
      }
    }

    private static string ReadText(BitmapMetadata metadata, string query)
    {
      return ReadText(Query(metadata, query));
    }

    private static string ReadText(object value)
    {
      string text = value as string;
      return string.IsNullOrEmpty(text) ? null : text.Trim('\0', ' ');
    }

    /// <summary>
    /// An EXIF rational comes as one 64-bit value: the numerator in the low and the denominator
    /// in the high 32 bits.
    /// </summary>
    private static decimal RationalToDecimal(object value)
    {
      ulong rational = Convert.ToUInt64(value);
      return (decimal)(rational & 0xFFFFFFFF) / (rational >> 32);
    }
  }
}
