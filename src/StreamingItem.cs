/*
 * Describes one streaming entry, a URL with an optional thumbnail, as a BaseItem, so streaming
 * entries can be built into trees and flattened like other media. The thumbnail is loaded from its
 * file on first read and kept. CacheXmlFile gives the path of an XML file in a Streaming folder
 * beside the executable and creates that folder when it is missing.
 */
namespace MultiMediaCenter
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;
    using System.Windows.Media.Imaging;
    using System.IO;

    /// <summary>
    /// Item 
    /// </summary>
    public class StreamingItem : BaseItem<StreamingItem>
    {
        private BitmapSource _thumbnailImage = null;

        public string Url { get; set; }

        public string ThumbnailImageFileName { get; set; }

        public StreamingItem()
        {
            // Children starts empty rather than null, so GetFolderByFolderName and the tree walks
            // can run on any new item.
            Children = new List<StreamingItem>();
        }

        /// <summary>
        /// THUMBNAIL IMAGE SOURCE
        /// </summary>
        [XmlIgnore]
        public BitmapSource ThumbnailImage
        {
            get
            {
                // Once an image is cached, later changes to ThumbnailImageFileName do not reload
                // it.
                if (_thumbnailImage == null && !String.IsNullOrEmpty(ThumbnailImageFileName))
                {
                    _thumbnailImage = Utility.LoadPhotoAsBitmapSource(ThumbnailImageFileName, 150);
                }
                return _thumbnailImage;
            }
            set
            {
                _thumbnailImage = value;
            }
        }

        public static string CacheFolder
        {
            get { return StateNavigator.BaseDirectory + "Streaming"; }
        }

        public static string CacheXmlFile
        {
            get
            {
                if (!Directory.Exists(CacheFolder))
                {
                    Directory.CreateDirectory(CacheFolder);
                }
                return CacheFolder + "\\StreamingList.xml";
            }
        }
    }

}
