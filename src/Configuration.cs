/*
 * Holds all user settings as one object graph that XmlSerializer reads from and writes to
 * Config.xml in StateNavigator.BaseDirectory. GetConfiguration is the entry point. It starts from
 * the constructor defaults and replaces them with the file's contents when the file loads. It then
 * re-creates any section that came back null. When the file is missing or cannot be read, it keeps
 * defaults and adds a starter list of file extensions. Save writes the current object back to the
 * same path, and ApplySubtitleLabelStyle copies the subtitle font settings onto a WPF Label.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Windows.Media;
using System.Windows.Controls;

namespace MultiMediaCenter
{
    public class Configuration
    {
        public MainMenuConfiguration MainMenu { get; set; }
        public VideoConfiguration Video { get; set; }
        public DvdConfiguration Dvd { get; set; }
        public YouTubeConfiguration YouTube { get; set; }
        public NfoViewerConfiguration NfoViewer { get; set; }
        public MusicConfiguration Music { get; set; }
        public PhotosConfiguration Photos { get; set; }
        public StreamingConfiguration Streaming { get; set; }
        public string Skin { get; set; }
        public int ScreensaverWaitMinutes { get; set; }

        /// <summary>
        /// Every section starts as a fresh object, so a new instance never has a null section.
        /// </summary>
        private Configuration()
        {
            Skin = "Random";
            ScreensaverWaitMinutes = 10;
            MainMenu = new MainMenuConfiguration();
            Video = new VideoConfiguration();
            Dvd = new DvdConfiguration();
            YouTube = new YouTubeConfiguration();
            NfoViewer = new NfoViewerConfiguration();
            Music = new MusicConfiguration();
            Photos = new PhotosConfiguration();
            Streaming = new StreamingConfiguration();
        }

        public void Save()
        {
            XmlSerializer ser = new XmlSerializer(typeof(Configuration));
            // StreamWriter replaces any existing Config.xml, and Close flushes the serialized XML
            // to disk.
            TextWriter textWriter = new StreamWriter(StateNavigator.BaseDirectory + "Config.xml");
            ser.Serialize(textWriter, this);
            textWriter.Close();
        }

        public static Configuration GetConfiguration()
        { 
            Configuration configuration = new Configuration();
            // The starter extensions are added only when no file is loaded. A file that loads with
            // empty FileTypes lists keeps them empty.
            if(File.Exists(StateNavigator.BaseDirectory + "Config.xml"))
            {
                try
                {

                    using (TextReader textReader = new StreamReader(StateNavigator.BaseDirectory + "Config.xml"))
                    {
                        XmlSerializer ser = new XmlSerializer(typeof(Configuration));
                        configuration = (Configuration)ser.Deserialize(textReader);
                    }
                    // After a successful load every section is non-null, so callers can read paths
                    // such as configuration.Video.FileTypes without null checks.
                    if(configuration.MainMenu == null)
                    {
                        configuration.MainMenu = new MainMenuConfiguration();
                    }
                    if (configuration.Video == null)
                    {
                        configuration.Video = new VideoConfiguration();
                    }
                    if (configuration.Dvd == null)
                    {
                        configuration.Dvd = new DvdConfiguration();
                    }
                    if (configuration.YouTube == null)
                    {
                        configuration.YouTube = new YouTubeConfiguration();
                    }
                    if (configuration.NfoViewer == null)
                    {
                        configuration.NfoViewer = new NfoViewerConfiguration();
                    }
                    if (configuration.Music == null)
                    {
                        configuration.Music = new MusicConfiguration();
                    }
                    if (configuration.Photos == null)
                    {
                        configuration.Photos = new PhotosConfiguration();
                    }
                    if (configuration.Streaming == null)
                    {
                        configuration.Streaming = new StreamingConfiguration();
                    }
                }
                catch
                {
                    // Any failure, whether an I/O error or malformed XML, discards the partly read
                    // result and rebuilds defaults. The bad file stays on disk until the next Save
                    // overwrites it.
                    configuration = new Configuration();
                    SetDefaultsFileTypes(configuration);
                }
            }
            else //file does not exist
            {
                SetDefaultsFileTypes(configuration);
            }
            return configuration;
        }

        /// <summary>
        /// Fills the empty lists created by the section constructors. It is called only on fresh
        /// instances, so no extension is added twice.
        /// </summary>
        private static void SetDefaultsFileTypes(Configuration configuration)
        {
            configuration.Video.FileTypes.Add(".avi");
            configuration.Video.FileTypes.Add(".mkv");
            configuration.Video.FileTypes.Add(".mpg");
            configuration.Video.FileTypes.Add(".mp4");
            configuration.Video.FileTypes.Add(".wmv");
            configuration.Video.FileTypes.Add(".xvid");
            configuration.Music.FileTypes.Add(".mp3");
            configuration.Music.FileTypes.Add(".wma");
            configuration.Photos.FileTypes.Add(".jpg");
        }

        /// <summary>
        /// The settings are read from StateNavigator.Configuration, not from this instance. Each
        /// setting is applied only when it has a value. An empty font name or a size of zero or
        /// less leaves the label's current value.
        /// </summary>
        public void ApplySubtitleLabelStyle(Label label)
        {
            if (!string.IsNullOrEmpty(StateNavigator.Configuration.Video.SubtitleFontName))
            {
                label.FontFamily = new FontFamily(StateNavigator.Configuration.Video.SubtitleFontName);
            }

            if (StateNavigator.Configuration.Video.SubtitleFontSize > 0)
            {
                label.FontSize = StateNavigator.Configuration.Video.SubtitleFontSize;
            }

            if (!string.IsNullOrEmpty(StateNavigator.Configuration.Video.SubtitleFontColor))
            {
                try
                {
                    // FromHtml turns "#RRGGBB" into a color, so the default "#CCCCCC" gives
                    // R=G=B=204. Alpha is dropped because FromRgb is used. A string it cannot
                    // parse throws, and the empty catch then leaves the label's foreground
                    // unchanged.
                    System.Drawing.Color color = System.Drawing.ColorTranslator.FromHtml(StateNavigator.Configuration.Video.SubtitleFontColor);
                    SolidColorBrush brush = new SolidColorBrush(
                      System.Windows.Media.Color.FromRgb(color.R, color.G, color.B));
                    label.Foreground = brush;
                }
                catch
                { }
            }
        }
    }
}
