/*
 * Describes one photo in a tree of items, holding a thumbnail plus size, date and camera metadata,
 * and is stored in an XML cache under the PhotoCache folder. SaveThumbNailImageAndMetaInformation
 * decodes the source file, writes a JPEG thumbnail to a new file and fills the metadata fields.
 * The ThumbnailImage property later loads that thumbnail lazily, or the original file when no
 * thumbnail file name is set. The static members give the cache locations, and reading
 * CacheXmlFile creates the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;

namespace MultiMediaCenter
{
  public class PhotoItem : BaseItem<PhotoItem>
  {
    /// <summary>
    /// Holds the thumbnail after the first get, so each item loads its bitmap at most once unless
    /// it is set again.
    /// </summary>
    private BitmapSource _thumbnailImage;
    public string ThumbnailImageFileName { get; set; }
    public DateTime DateTaken { get; set; }
    public string Source { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public Int64 SizeInBytes { get; set; }

    public string Orientation { get; set; }
    public string CameraModel { get; set; }
    public decimal? ExposureTime { get; set; }
    public decimal? IsoSpeed { get; set; }
    public decimal? LensAperture { get; set; }
    public string CreationSoftware { get; set; }

    public PhotoItem()
    {
      Children = new List<PhotoItem>();
    }

    public PhotoItem(string title)
    {
      Children = new List<PhotoItem>();
      Title = title;
    }

    /// <summary>
    /// Only the thumbnail file name goes into the XML cache, and the bitmap is rebuilt from it on
    /// demand.
    /// </summary>
    [XmlIgnore]
    public BitmapSource ThumbnailImage
    {
      get
      {
        if (_thumbnailImage == null)
        {
          if (!string.IsNullOrEmpty(ThumbnailImageFileName))
          {
            _thumbnailImage = Utility.LoadPhotoAsBitmapSource(ThumbnailImageFileName, 150);
          }
          else
          {
            _thumbnailImage = Utility.LoadPhotoAsBitmapSource(this.FileName, 150);
          }
        }
        return _thumbnailImage;
      }
      set
      {
        _thumbnailImage = value;
      }
    }

    /// <summary>
    /// Does nothing when FileName is empty. Any exception while decoding or saving is swallowed,
    /// leaving the fields filled so far. ThumbnailImageFileName is assigned before the try, so it
    /// stays set even when no file was written.
    /// </summary>
    internal void SaveThumbNailImageAndMetaInformation(string directory)
    {
      BitmapSource thumbnailImage = null;

      if (!string.IsNullOrEmpty(this.FileName))
      {
        if (!Directory.Exists(directory))
        {
          Directory.CreateDirectory(directory);
        }
        // A new GUID name means each call writes a separate thumbnail file.
        ThumbnailImageFileName = directory + "\\" + Guid.NewGuid().ToString() + ".jpg";

        MemoryStream ms = null;

        try
        {
          // The whole file is read into memory and decoded from that stream, which the finally
          // block closes.
          byte[] imgArray = File.ReadAllBytes(this.FileName);
          ms = new MemoryStream(imgArray);

          BitmapDecoder decoder =
                BitmapDecoder.Create(ms,
                    BitmapCreateOptions.None,
                     BitmapCacheOption.None);
          BitmapFrame frame = decoder.Frames[0];

          //Retrieve image thumbnail.

          thumbnailImage = frame.Thumbnail;

          // When an embedded thumbnail is used, Width and Height stay 0 here, and the metadata may
          // fill them later.
          bool hasEmbeddedThumbnail = (thumbnailImage != null);

          int width = 0;
          int height = 0;

          if (!hasEmbeddedThumbnail)
          {
            width = frame.PixelWidth;
            height = frame.PixelHeight;

            TransformedBitmap tb = new TransformedBitmap();
            tb.BeginInit();
            tb.Source = frame;
            int oldHeight = frame.PixelHeight;
            int oldWidth = frame.PixelWidth;
            int newHeight = 150; // fixed height
            // Width is scaled to keep the aspect ratio at a fixed height of 150, so 4000x3000
            // gives 4000*150/3000 = 200 wide with both scales 0.05. Integer division truncates,
            // and a zero height throws and is caught below.
            int newWidth = frame.PixelWidth * newHeight / oldHeight;
            double scaleX = (double)newWidth / oldWidth;
            double scaleY = (double)newHeight / oldHeight;

            TransformGroup group = new TransformGroup();
            group.Children.Add(new ScaleTransform(scaleX, scaleY));

            tb.Transform = group;
            tb.EndInit();

            //transform to BitmapSource (because the tb is not FROZEN)
            WriteableBitmap wb = new WriteableBitmap(tb);
            // The frozen WriteableBitmap is passed to the encoder as the thumbnail.
            wb.Freeze();
            thumbnailImage = wb;
          }

          // Create and save to file the thumbnail JPEG.
          JpegBitmapEncoder encoder = new JpegBitmapEncoder();
          encoder.Frames.Add(BitmapFrame.Create(thumbnailImage));
          using (Stream thumbnailstream = System.IO.File.Create(ThumbnailImageFileName))
          {
            encoder.Save(thumbnailstream);
          }

          FileInfo info = new FileInfo(FileName);
          // The file's creation time is a fallback date, replaced below when the metadata carries
          // a date taken.
          this.DateTaken = info.CreationTime;
          this.SizeInBytes = info.Length;

          this.Width = width;
          this.Height = height;

          PhotoMetadata metadata = new PhotoMetadata(frame.Metadata as BitmapMetadata);
          if (metadata != null)
          {
            this.ExposureTime = metadata.ExposureTime;
            this.IsoSpeed = metadata.IsoSpeed;
            this.LensAperture = metadata.LensAperture;
            this.CreationSoftware = metadata.CreationSoftware;

            if (metadata.DateImageTaken != null)
            {
              this.DateTaken = metadata.DateImageTaken.Value;
            }
            
            this.Orientation = metadata.Orientation?.ToString();
            // Metadata dimensions are used only when the decoded size was not recorded, which is
            // the embedded-thumbnail case.
            if (this.Width == 0 && metadata.Width != null)
            {
              this.Width = (int)metadata.Width;
            }
            if (this.Height == 0 && metadata.Height != null)
            {
              this.Height = (int)metadata.Height;
            }
            this.CameraModel = metadata.CameraModel;
          }
        }
        catch (Exception)
        {
          //incorrect or corrupt image file.
        }
        finally
        {
          if (ms != null) { ms.Close(); }
        }
      }
    }

    internal BitmapSource LoadPhotoAsBitmapSource(double maxHeight)
    {
      return Utility.LoadPhotoAsBitmapSource(this.FileName, maxHeight);
    }

    internal void LoadPhotoAsBitmapSourceAndRotateIfNeccesary(
      System.Windows.Controls.Image image, double maxHeight, double maxWidth)
    {
      // Any earlier transform is cleared, and the Orientation string is passed to Utility when the
      // image is loaded.
      image.RenderTransform = null;
      image.Source = Utility.LoadPhotoAsBitmapSource(
        this.FileName, maxWidth, maxHeight, this.Orientation);
    }

    internal BitmapSource LoadPhotoAsBitmapImage()
    {
      return Utility.LoadImage(this.FileName, BitmapScalingMode.HighQuality);
    }

    #region static

    public static string CacheFolder
    {
      get
      {
        return StateNavigator.BaseDirectory + "PhotoCache";
      }
    }

    /// <summary>
    /// Reading this property creates the cache folder if needed, so callers can write the file at
    /// once.
    /// </summary>
    public static string CacheXmlFile
    {
      get
      {
        if (!Directory.Exists(CacheFolder))
        {
          Directory.CreateDirectory(CacheFolder);
        }
        return CacheFolder + @"\PhotoList.xml";
      }
    }

    #endregion
  }
}
