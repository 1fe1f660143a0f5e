/*
 * Video section settings, including subtitle appearance, which
 * Configuration.ApplySubtitleLabelStyle applies to a Label. It also holds the chosen external
 * player, extension and folder lists, and AutoScan and IsActive flags. The defaults are 40-point
 * Arial subtitles in #CCCCCC, a bottom margin of 20, subtitles on and the section active. The
 * lists are written as <Extension> and <FolderName> elements.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace MultiMediaCenter
{
    public class VideoConfiguration
    {
        public VideoConfiguration()
        {
            SubtitleMarginBottom = 20;
            SubtitleFontSize = 40;
            SubtitleFontName = "Arial";
            // The color is an HTML-style hex string, parsed later by ColorTranslator.FromHtml.
            SubtitleFontColor = "#CCCCCC";
            IsSubtitlesActive = true;
            IsActive = true;
            VideoPlayer = null;
            FileTypes = new List<string>();
            SourceFolders = new List<string>();
        }
        public int SubtitleFontSize { get; set; }
        public string SubtitleFontName { get; set; }
        public string SubtitleFontColor { get; set; }
        public int SubtitleMarginBottom { get; set; }
        public bool IsSubtitlesActive { get; set; }
        /// <summary>
        /// Null means no external player is chosen.
        /// </summary>
        public ExternalVideoPlayer? VideoPlayer { get; set; }
        [XmlArrayItem("Extension")]
        public List<string> FileTypes { get; set; }
        [XmlArrayItem("FolderName")]
        public List<string> SourceFolders { get; set; }
        public bool AutoScan { get; set; }
        public bool IsActive { get; set; }
    }
}
