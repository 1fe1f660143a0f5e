/*
 * Represents a music file or folder as a node with child items, carrying tag metadata and an
 * optional thumbnail. MakeThumbnailImageIfPossible finds a .jpg beside the item and hands it to
 * SaveThumbNailImage, which writes a JPEG into CacheFolder and records its path in
 * ThumbnailImageFileName. ThumbnailImage later loads that path on first access and keeps the
 * bitmap. GetMetaInformation runs one ProcessorManager over a whole list, and FillMetaInformation
 * uses it to copy ID3-style text and time frames into the item's fields.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Windows.Media.Imaging;
using System.IO;
using Orthogonal.NTag;
using System.Windows;
using System.Windows.Media;

namespace MultiMediaCenter
{
    public class MusicItem : BaseItem<MusicItem>
    {
        public String ImageFileName { get; set; }
        public String ThumbnailImageFileName { get; set; }

        public String Album { get; set; }
        public String Artist { get; set; }
        public String TrackNumber { get; set; }
        public String Genre { get; set; }
        public DateTime? Date { get; set; }

        /// <summary>
        /// Backing field for ThumbnailImage; null until first loaded or assigned.
        /// </summary>
        BitmapSource _thumbnailImage = null;

        public MusicItem()
        {
            this.Children = new List<MusicItem>();
        }

        /// <summary>
        /// Excluded from XML serialization, so only ThumbnailImageFileName is stored and the bitmap
        /// is rebuilt from it after loading.
        /// </summary>
        [XmlIgnore]
        public BitmapSource ThumbnailImage
        {
            get
            {
                // Loads only when nothing is cached, so a bitmap assigned through the setter is
                // returned as is and the file is not read.
                if (_thumbnailImage == null && !String.IsNullOrEmpty(this.ThumbnailImageFileName))
                {
                    _thumbnailImage = Utility.LoadPhotoAsBitmapSource(this.ThumbnailImageFileName, 150.0);
                }
                return _thumbnailImage;
            }
            set { _thumbnailImage = value; }
        }


        /// <summary>
        /// Writes a JPEG thumbnail of ImageFileName into the directory under a new GUID name. The
        /// file name is assigned before decoding and cleared again on any failure. Errors are
        /// swallowed.
        /// </summary>
        internal void SaveThumbNailImage(string directory)
        {
            BitmapSource thumbnailSource = null;
            if (!String.IsNullOrEmpty(this.ImageFileName))
            {
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                // A fresh GUID name is made on every call, so each call writes a separate file in
                // the directory.
                this.ThumbnailImageFileName = directory + "\\" + Guid.NewGuid().ToString() + ".jpg";
                MemoryStream memoryStream = null;

                try
                {
                    // The image is decoded from an in-memory copy of the file, and that stream is
                    // closed in the finally block.
                    byte[] bytes = File.ReadAllBytes(this.ImageFileName);
                    memoryStream = new MemoryStream(bytes);

                    var decoder = BitmapDecoder.Create(memoryStream, BitmapCreateOptions.None, BitmapCacheOption.None);
                    var frame = decoder.Frames[0];
                    // The first frame's embedded thumbnail is used when present; only when it is
                    // null is the frame scaled down below.
                    thumbnailSource = frame.Thumbnail;
                    if (thumbnailSource == null)
                    {
                        var tb = new TransformedBitmap();
                        tb.BeginInit();
                        tb.Source = frame;
                        int height = frame.PixelHeight;
                        int width = frame.PixelWidth;
                        int pic_h = 150;
                        // Width keeps the aspect ratio at a height of 150 pixels, e.g. 1200x800
                        // gives 1200*150/800 = 225, so both ratios are 0.1875. Integer division
                        // truncates, so the ratios can differ slightly (1000x700 gives 214, 0.214
                        // versus 0.2143). A zero pixel height throws here and is caught below.
                        int pic_w = frame.PixelWidth * pic_h / frame.PixelHeight;
                        double w_ratio = (double)pic_w / (double)width;
                        double h_ratio = (double)pic_h / (double)height;

                        var tgroup = new TransformGroup();
                        tgroup.Children.Add(new ScaleTransform(w_ratio, h_ratio));
                        tb.Transform = tgroup;
                        tb.EndInit();

                        var bmp = new WriteableBitmap(tb);
                        // Frozen so the finished bitmap becomes read-only before it is passed to
                        // the encoder.
                        bmp.Freeze();
                        thumbnailSource = bmp;
                    }

                    JpegBitmapEncoder jpegEncoder = new JpegBitmapEncoder();
                    jpegEncoder.Frames.Add(BitmapFrame.Create(thumbnailSource));

                    //We can save the above bitmap as a file
                    using (Stream fileStream = File.Create(this.ThumbnailImageFileName))
                    {
                        jpegEncoder.Save(fileStream);
                    }
                }
                catch (Exception )
                {
                    // Clears the name so ThumbnailImage does not try to load a thumbnail that was
                    // not written; a file already created by File.Create may still be left behind.
                    this.ThumbnailImageFileName = null;
                }
                finally
                {
                    if (memoryStream != null) memoryStream.Close();
                }
            }
        }

        public static string CacheFolder
        {
            get
            {
                // The folder name is appended directly, so StateNavigator.BaseDirectory must end
                // with a path separator for this to be a subfolder.
                return StateNavigator.BaseDirectory + @"MusicCache";
            }
        }


        public static string CacheXmlFile
        {
            get
            {
                // Reading this property creates the cache folder if it is missing.
                if (!Directory.Exists(CacheFolder))
                {
                    Directory.CreateDirectory(CacheFolder);
                }
                return CacheFolder + @"\MusicList.xml";
            }
        }

        /// <summary>
        /// Fills tag fields from the file's tag. Album falls back to the TOAL frame. Artist falls
        /// back to TOPE, then TCOM. The title is replaced only when the tag has a non-empty one.
        /// Artist, track, album and genre are always overwritten, even with null. Any exception is
        /// swallowed and the item is left partly filled; the processor is closed either way.
        /// </summary>
        public void FillMetaInformation(ProcessorManager manager)
        {
            // When no processor handles the file, the item is left unchanged.
            var processor = manager.GetProcessorForFile(this.FileName);
            if (processor != null)
            {
                try
                {
                    ParseResults results = processor.OpenParse(this.FileName);
                    String title = null;
                    String album = null;
                    String artist = null;
                    String trackNumber = null;
                    String genre = null;
                    // TIT2 is the ID3v2 title frame; each text frame is taken from the first match
                    // only.
                    TextFrame tf = results.Tag.Frames.GetFirstTextFrame(Orthogonal.NTag.FrameID.TIT2);
                    if (tf != null)
                    {
                        title = tf.Text;
                    }
                    tf = results.Tag.Frames.GetFirstTextFrame(Orthogonal.NTag.FrameID.TALB);
                    if (tf != null)
                    {
                        album = tf.Text;
                    }
                    if (String.IsNullOrEmpty(album))
                    {
                        tf = results.Tag.Frames.GetFirstTextFrame(Orthogonal.NTag.FrameID.TOAL);
                        if (tf != null)
                        {
                            album = tf.Text;
                        }
                    }

                    tf = results.Tag.Frames.GetFirstTextFrame(Orthogonal.NTag.FrameID.TPE1);
                    if (tf != null)
                    {
                        artist = tf.Text;
                    }
                    if (String.IsNullOrEmpty(artist))
                    {
                        tf = results.Tag.Frames.GetFirstTextFrame(Orthogonal.NTag.FrameID.TOPE);
                        if (tf != null)
                        {
                            artist = tf.Text;
                        }
                    }
                    if (String.IsNullOrEmpty(artist))
                    {
                        tf = results.Tag.Frames.GetFirstTextFrame(Orthogonal.NTag.FrameID.TCOM);
                        if (tf != null)
                        {
                            artist = tf.Text;
                        }
                    }
                    tf = results.Tag.Frames.GetFirstTextFrame(Orthogonal.NTag.FrameID.TRCK);
                    if (tf != null)
                    {
                        trackNumber = tf.Text;
                    }
                    tf = results.Tag.Frames.GetFirstTextFrame(Orthogonal.NTag.FrameID.TCON);
                    if (tf != null)
                    {
                        genre = tf.Text;
                    }
                    // Date takes the first time frame's timestamp and, unlike the text fields,
                    // keeps its old value when the tag has no time frame.
                    var timeFrames = results.Tag.Frames.GetFramesByType<TimeFrame>();
                    if (timeFrames.Length > 0)
                    {
                        this.Date = timeFrames[0].Timestamp;
                    }
                    // An empty or missing tag title keeps the item's current Title.
                    if (!String.IsNullOrEmpty(title))
                    {
                        Title = title;
                    }

                    Artist = artist;
                    TrackNumber = trackNumber;
                    Album = album;
                    Genre = genre;
                }
                catch
                {
                }
                finally
                {
                    processor.Close();
                }
            }
        }

        /// <summary>
        /// A single manager is started once and shared by every item, then shut down after the
        /// loop.
        /// </summary>
        public static void GetMetaInformation(List<MusicItem> items)
        {
            var manager = new ProcessorManager();
            manager.Startup();
            foreach (var item in items)
            {
                item.FillMetaInformation(manager);
            }

            manager.Shutdown();
        }

        internal void MakeThumbnailImageIfPossible()
        {
            // Reset first so an image found on an earlier call is not reused when none is found
            // now.
            this.ImageFileName = null;
            if (this.IsFolder)
            {
                // For a folder, the first .jpg returned from that folder is used.
                String[] imageFileNames = Directory.GetFiles(this.FolderName, "*.jpg");
                if (imageFileNames.Length > 0)
                {
                    this.ImageFileName = imageFileNames[0];
                }
            }
            else
            {
                String baseName = Path.GetFileNameWithoutExtension(this.FileName);
                // For a file, any .jpg in its folder whose name starts with the file's base name
                // matches, e.g. song.mp3 matches song.jpg or song-cover.jpg.
                String[] imageFileNames = Directory.GetFiles(this.FolderName, baseName + "*.jpg");
                if (imageFileNames.Length > 0)
                {
                    this.ImageFileName = imageFileNames[0];
                }
            }
            if (!String.IsNullOrEmpty(this.ImageFileName))
            {
                this.SaveThumbNailImage(CacheFolder);
            }

        }
    }
}
