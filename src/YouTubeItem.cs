namespace MultiMediaCenter
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Xml;
    using System.Xml.Linq;
    using System.Xml.Serialization;

    /// <summary>
    /// YouTubeItem
    /// </summary>
    public class YouTubeItem : BaseItem<YouTubeItem>
    {
        /// <summary>
        /// Each quality constant is appended as-is to the get_video URL built in
        /// GetVideoFileUrlFromLink, so a non-empty value must begin with "&amp;".
        /// </summary>
        private const string VideoQualityFlv = "";
        private const string VideoQualityMp4Normal = "&fmt=18";
        private const string VideoQualityMp4HD = "&fmt=22";

        /// <summary>
        /// {0} is the escaped search text with spaces turned into "+", and {1} is the 1-based start
        /// index. A page holds at most 25 results, so paging steps by 25 (1, 26, 51, ...).
        /// </summary>
        private const string YouTubeSearch = "http://gdata.youtube.com/feeds/api/videos?q={0}&orderby=viewCount&start-index={1}&max-results=25&v=2";
        private const string YouTubeTopRated = "http://gdata.youtube.com/feeds/api/standardfeeds/top_rated";
        private const string YouTubeMostPopular = "http://gdata.youtube.com/feeds/api/standardfeeds/most_popular";
        private const string YouTubeMostViewed = "http://gdata.youtube.com/feeds/api/standardfeeds/most_viewed";
        private const string YouTubeMostRecent = "http://gdata.youtube.com/feeds/api/standardfeeds/most_recent";

        private BitmapSource _thumbnailImage;

        /// <summary>
        /// Gets or sets Description
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets LinkUrl
        /// </summary>
        public string LinkUrl { get; set; }

        /// <summary>
        /// Gets or sets ThumbnailUrl
        /// </summary>
        public string ThumbnailUrl { get; set; }

        /// <summary>
        /// Gets or sets ThumbnailWidth
        /// </summary>
        public string ThumbnailWidth { get; set; }

        /// <summary>
        /// Gets or sets ThumbnailHeight
        /// </summary>
        public string ThumbnailHeight { get; set; }

        /// <summary>
        /// Gets or sets ThumbnailImageFile
        /// </summary>
        public string ThumbnailImageFile { get; set; }

        /// <summary>
        /// Gets or sets VideoId
        /// </summary>
        public string VideoId { get; set; }

        /// <summary>
        /// Gets or sets Author
        /// </summary>
        public string Author { get; set; }

        /// <summary>
        /// Gets or sets PublishedDate
        /// </summary>
        public string PublishedDate { get; set; }

        /// <summary>
        /// Gets or sets Category
        /// </summary>
        public string Category { get; set; }

        /// <summary>
        /// Gets or sets Duration
        /// </summary>
        public string Duration { get; set; }

        /// <summary>
        /// Gets or sets ViewCount
        /// </summary>
        public int ViewCount { get; set; }

        /// <summary>
        /// Gets or sets Rating
        /// </summary>
        public string Rating { get; set; }

        /// <summary>
        /// Gets or sets RatingCount
        /// </summary>
        public int RatingCount { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public YouTubeItem()
        {
            Children = new List<YouTubeItem>();
        }

        /// <summary>
        /// Gets the shortened title.
        /// Title is truncated
        /// </summary>
        [XmlIgnore]
        public string ShortTitle
        {
            // Titles over 30 characters are cut to between 27 and 29 characters plus "...". The
            // cut grows by one only while trimming removes nothing, so trailing spaces are never
            // kept before the ellipsis. For example, a 40-character title whose 27th character is
            // a space comes back as 26 characters plus "...". Title must not be null.
            get
            {
                if (this.Title.Length > 30)
                {
                    string shortTitle = this.Title.Substring(0, 27).Trim();

                    if (shortTitle.Length < 27)
                    {
                        return shortTitle.Trim() + "...";
                    }

                    shortTitle = this.Title.Substring(0, 28).Trim();

                    if (shortTitle.Length < 28)
                    {
                        return shortTitle + "...";
                    }

                    shortTitle = this.Title.Substring(0, 29).Trim();
                    return shortTitle + "...";
                }

                return this.Title;
            }
        }

        /// <summary>
        /// Constructor with title
        /// </summary>
        /// <param name="title">Item title</param>
        public YouTubeItem(string title)
        {
            Children = new List<YouTubeItem>();
            Title = title;
        }

        /// <summary>
        /// Gets DurationForDisplay
        /// </summary>
        public string DurationForDisplay
        {
            // Duration holds whole seconds from the feed. Anything that does not parse as an int,
            // including null, shows as "N/A" rather than throwing.
            get
            {
                int duration;

                if (int.TryParse(Duration, out duration))
                {
                    return Utility.MillisecondsToDisplayString(TimeSpan.FromSeconds(duration).TotalMilliseconds);
                }
                else
                {
                    return "N/A";
                }
            }
        }

        #region Over all methods

        /// <summary>
        /// Load list from full xml link (ie: http://gdata.youtube.com/feeds/api/videos?q= etc.)
        /// </summary>
        /// <param name="link">xml link</param>
        /// <returns>YouTubeItem list</returns>
        private static List<YouTubeItem> LoadVideos(string link)
        {
            // Any network, XML or feed-shape failure, including a missing element in one entry,
            // returns an empty list. Callers cannot tell "no results" from "request failed".
            try
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                // DTDs in the remote feed are rejected, so a DTD-bearing response fails the load
                // and yields the empty list.
                settings.DtdProcessing = DtdProcessing.Prohibit;

                using (XmlReader reader = XmlReader.Create(link, settings))
                {
                    XElement xroot = XElement.Load(reader);
                    // The loaded element is serialised to text and parsed again before selection.
                    XElement xRoot = XElement.Parse(xroot.ToString());

                    return SelectYouTubeItem(xRoot);
                }
            }
            catch (System.Exception)
            {
                return new List<YouTubeItem>();
            }
        }

        /// <summary>
        /// Load videos from YouTube by search text.
        /// </summary>
        /// <param name="searchText">Search-able text typing in the YouTube search text box</param>
        /// <param name="startIndex">Search start index number for paging. ie. If you start at 26, result will be 26 - 50</param>
        /// <returns>List of YouTubeItem objects</returns>
        public static List<YouTubeItem> LoadVideosBySearch(string searchText, int startIndex)
        {
            // The text is escaped, so "&", "#" or "=" are searched for; spaces become "+".
            searchText = Uri.EscapeDataString(searchText).Replace("%20", "+");
            string uri = string.Format(YouTubeSearch, searchText, startIndex);

            return LoadVideos(uri);
        }

        /// <summary>
        /// Load Most Popular Videos from YouTube
        /// </summary>
        /// <returns>List of YouTubeItem objects</returns>
        public static List<YouTubeItem> LoadMostPopularVideos()
        {
            return LoadVideos(YouTubeMostPopular);
        }

        /// <summary>
        /// Load Top Rated Videos from YouTube
        /// </summary>
        /// <returns>List of YouTubeItem objects</returns>
        public static List<YouTubeItem> LoadTopRatedVideos()
        {
            return LoadVideos(YouTubeTopRated);
        }

        /// <summary>
        /// Load Most Viewed Videos from YouTube
        /// </summary>
        /// <returns>List of YouTubeItem objects</returns>
        public static List<YouTubeItem> LoadMostViewedVideos()
        {
            return LoadVideos(YouTubeMostViewed);
        }

        /// <summary>
        /// Load Most Recent Videos from YouTube
        /// </summary>
        /// <returns>List of YouTubeItem objects</returns>
        public static List<YouTubeItem> LoadMostRecentVideos()
        {
            return LoadVideos(YouTubeMostRecent);
        }

        #endregion

        /// <summary>
        /// Get YouTubeItem objects as a list from xml root.
        /// </summary>
        /// <param name="xroot">Root of xml</param>
        /// <returns>YouTubeItem objects as a list</returns>
        private static List<YouTubeItem> SelectYouTubeItem(XElement xroot)
        {
            // Feed entries mix Atom, Media RSS, YouTube and GData namespaces. Every lookup below
            // must use the matching namespace, or Element returns null.
            XNamespace xsmrss = "http://search.yahoo.com/mrss/";
            XNamespace xsyt = "http://gdata.youtube.com/schemas/2007";
            XNamespace xsgd = "http://schemas.google.com/g/2005";
            XNamespace xsa = "http://www.w3.org/2005/Atom";

            var entries = from entry in xroot.Descendants(xsa + "entry")
                          select entry;

            List<YouTubeItem> youTubeItems = new List<YouTubeItem>();

            foreach (XElement entry in entries)
            {
                // Title, author, published, duration and thumbnail are read without null checks. If
                // any one is missing in an entry, an exception escapes to LoadVideos and the whole
                // list is discarded; a missing description or keywords element gives null.
                XElement group = entry.Element(xsmrss + "group");
                XElement link = entry.Element(xsa + "link");
                string linkstr = link.Attribute("href").Value;

                YouTubeItem youTubeItem = new YouTubeItem();
                youTubeItem.Title = group.Element(xsmrss + "title").Value;
                youTubeItem.Author = entry.Element(xsa + "author").Element(xsa + "name").Value;
                youTubeItem.Description = (string)group.Element(xsmrss + "description"); // It can be null.
                youTubeItem.PublishedDate = entry.Element(xsa + "published").Value;
                youTubeItem.LinkUrl = linkstr;
                youTubeItem.FileName = "N/A";
                youTubeItem.Duration = group.Element(xsyt + "duration").Attribute("seconds").Value;

                // It can be null
                youTubeItem.Category = (string)group.Element(xsmrss + "keywords");

                youTubeItem.ThumbnailUrl = group.Element(xsmrss + "thumbnail").Attribute("url").Value;
                youTubeItem.ThumbnailWidth = group.Element(xsmrss + "thumbnail").Attribute("width").Value;
                youTubeItem.ThumbnailHeight = group.Element(xsmrss + "thumbnail").Attribute("height").Value;
                // The id is everything after the first "?v=" in the entry link, including any
                // later query parameters. If "?v=" is absent, IndexOf gives -1 and the id becomes
                // the link from its third character on.
                youTubeItem.VideoId = linkstr.Substring(linkstr.IndexOf("?v=") + 3);

                // It can be null!
                if (entry.Element(xsyt + "statistics") != null && entry.Element(xsyt + "statistics").Attribute("viewCount") != null)
                {
                    youTubeItem.ViewCount = int.Parse(entry.Element(xsyt + "statistics").Attribute("viewCount").Value);
                }
                else
                {
                    youTubeItem.ViewCount = 0;
                }

                // It can be null!
                if (entry.Element(xsgd + "rating") != null)
                {
                    youTubeItem.Rating = entry.Element(xsgd + "rating").Attribute("average").Value;
                    youTubeItem.RatingCount = int.Parse(entry.Element(xsgd + "rating").Attribute("numRaters").Value);
                }

                youTubeItems.Add(youTubeItem);
            }

            return youTubeItems;
        }

        /// <summary>
        /// Gets EmbedUrl url to play in the WebBrowser of the explorer to use YouTube player which has rich features.
        /// </summary>
        [XmlIgnore]
        public string EmbedUrl
        {
            get
            {
                string link = "http://www.youtube.com/v/{0}&autoplay=1&showsearch=0&fs=1";
                return string.Format(link, this.VideoId);
            }
        }

        /// <summary>
        /// Get Stream which you can play using MediaElement however there are few preconditions.
        /// </summary>
        /// <param name="useMp4">Normal, supporting videos does not support mp4 so you need to set false for those videos.</param>
        /// <returns>Stream (not borrowing)</returns>
        public Stream GetStream(bool useMp4)
        {
            // Qualities are tried best first: mp4 HD, then mp4 normal, then the flv fallback. The
            // flv fallback is always tried when the earlier attempts give nothing. Each attempt
            // fetches the watch page again. The result is null if every attempt fails.
            Stream stream = null;

            // Order
            if (useMp4)
            {
                //// 1. HD flash video, mp4
                stream = TryGetStream(GetVideoFileUrlFromLink(VideoQualityMp4HD)); 
                
                //// 2. Normal flash video, mp4
                if (stream == null)
                {
                    stream = TryGetStream(GetVideoFileUrlFromLink(VideoQualityMp4Normal));
                }
            }

            //// 3. Normal flash video, Swf File, FLV
            if (stream == null)
            {
                stream = TryGetStream(GetVideoFileUrlFromLink(VideoQualityFlv));
            }

            return stream;
        }

        /// <summary>
        /// Send http requsest, and receive http response without using MediaPlayer.
        /// </summary>
        /// <param name="link">http link</param>
        /// <returns>Stream (not borrowing)</returns>
        private static Stream TryGetStream(string link)
        {
            // Returns null on any failure, including a null link, so callers can chain fallbacks.
            // The caller owns the returned stream and must close it, since closing it also
            // releases the response.
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(link);
                HttpWebResponse webresponse = (HttpWebResponse)request.GetResponse();

                return webresponse.GetResponseStream();
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Gets DownloadFolder and create is not existing.
        /// </summary>
        public static string DownloadFolder
        {
            get
            {
                // Plain concatenation, so BaseDirectory must end with a path separator. The getter
                // creates the folder on every read if it is missing, so reading it has a side
                // effect.
                string downloadFolder = StateNavigator.BaseDirectory + "YouTubeDownload";

                if (!Directory.Exists(downloadFolder))
                {
                    Directory.CreateDirectory(downloadFolder);
                }

                return downloadFolder;
            }
        }

        public static string DownloadFileList
        {
            get
            {
                return YouTubeItem.DownloadFolder + "\\VideoList.xml";
            }
        }

        /// <summary>
        /// Builds a direct video URL by fetching the watch page and copying the value that follows
        /// the first "&amp;t=" up to the next "&amp;". Returns null if the page has no "&amp;t=" or
        /// the request fails.
        /// </summary>
        private string GetVideoFileUrlFromLink(string videoQuality)
        {
            try
            {
                string link = "http://www.youtube.com/watch?v=" + VideoId;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(link);
                HttpWebResponse webResponse = (HttpWebResponse)request.GetResponse();
                StreamReader reader = new StreamReader(webResponse.GetResponseStream(), System.Text.Encoding.UTF8);
                string htmlText = reader.ReadToEnd();
                reader.Close();
                webResponse.Close();

                int indexOfT = htmlText.IndexOf("&t=");
                if (indexOfT < 0)
                {
                    return null;
                }

                // This is the token length, not an end index. If no "&" follows the token, IndexOf
                // gives -1, the length is negative, Substring throws, and the catch returns null.
                int tokenLength = htmlText.IndexOf("&", indexOfT + 3) - (indexOfT + 3);
                string token = htmlText.Substring(indexOfT + 3, tokenLength);

                string uri = "http://www.youtube.com/get_video?video_id={0}&t={1}";
                string videoUrl = string.Format(uri, VideoId, token);
                return videoUrl + videoQuality;
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Gets or sets ThumbnailImage
        /// </summary>
        [XmlIgnore]
        public BitmapSource ThumbnailImage
        {
            get
            {
                // The image is loaded lazily, once, on first read, and cached. The setter can
                // replace it or clear it back to null to force a reload.
                if (_thumbnailImage == null && !string.IsNullOrEmpty(this.ThumbnailUrl))
                {
                    _thumbnailImage = Utility.LoadImage(ThumbnailUrl, BitmapScalingMode.HighQuality);
                }

                return _thumbnailImage;
            }

            set
            {
                _thumbnailImage = value;
            }
        }

        /// <summary>
        /// Gets the streaming link needed for MediaElement
        /// </summary>
        /// <returns>Streaming Link</returns>
        public string GetStreamLink()
        {
            // Unlike GetStream, this never tries HD. The opened stream only probes whether the mp4
            // URL works and is closed straight away. On failure the flv URL is returned without
            // being checked, and it may be null.
            string url = GetVideoFileUrlFromLink(VideoQualityMp4Normal);
            Stream stream = TryGetStream(url);

            if (stream == null)
            {
                url = GetVideoFileUrlFromLink(VideoQualityFlv);
            }
            else
            {
                stream.Close();
            }

            return url;
        }
    }
}
