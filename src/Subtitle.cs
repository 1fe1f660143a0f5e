using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace MultiMediaCenter
{
    /// <summary>
    /// The SubRip subtitles of a video: "name.srt" beside it is the default subtitle and
    /// "name.xx.srt" the subtitle in the language whose two-letter ISO code is xx. A cursor walks
    /// the loaded lines as the video plays; times are milliseconds.
    /// </summary>
    public class Subtitle
    {
        private int _index = -1;

        public Subtitle()
        {
            Lines = new List<SubtitleLine>();
            AvailableSubtitles = new List<CultureInfo>();
        }

        public List<SubtitleLine> Lines { get; set; }
        public List<CultureInfo> AvailableSubtitles { get; set; }
        public string DefaultSubtitleFileName { get; set; }

        /// <summary>
        /// One culture for each "name.xx.srt" whose xx is a known language; never null.
        /// </summary>
        public static List<CultureInfo> ListAvailableSubtitleLanguages(string mediaFileName)
        {
            var list = new List<CultureInfo>();
            string folder = Path.GetDirectoryName(mediaFileName);
            string baseName = Path.GetFileNameWithoutExtension(mediaFileName);
            if (!Directory.Exists(folder))
                return list;

            foreach (string fileName in Directory.GetFiles(folder, baseName + ".*.srt"))
            {
                string code = Path.GetFileNameWithoutExtension(fileName).Substring(baseName.Length + 1);
                if (code.Length != 2)
                    continue;
                try
                {
                    // The player builds the file name back from TwoLetterISOLanguageName.
                    CultureInfo culture = CultureInfo.GetCultureInfo(code, true);
                    if (string.Equals(culture.TwoLetterISOLanguageName, code, StringComparison.OrdinalIgnoreCase))
                        list.Add(culture);
                }
                catch (CultureNotFoundException)
                {
                }
            }
            return list;
        }

        /// <summary>
        /// The path of "name.srt", or null when there is none.
        /// </summary>
        public static string GetDefaultSubtitle(string mediaFileName)
        {
            string fileName = Path.ChangeExtension(mediaFileName, ".srt");
            return File.Exists(fileName) ? fileName : null;
        }

        /// <summary>
        /// Null when subtitles are switched off or the video has none; otherwise the default
        /// subtitle is loaded, or the first language when there is no default.
        /// </summary>
        public static Subtitle LoadSubtitle(string mediaFileName, Style labelStyle)
        {
            if (!StateNavigator.Configuration.Video.IsSubtitlesActive)
                return null;

            var subtitle = new Subtitle();
            subtitle.DefaultSubtitleFileName = GetDefaultSubtitle(mediaFileName);
            subtitle.AvailableSubtitles = ListAvailableSubtitleLanguages(mediaFileName);
            if (subtitle.DefaultSubtitleFileName != null)
            {
                subtitle.LoadSubRip(subtitle.DefaultSubtitleFileName, labelStyle);
            }
            else if (subtitle.AvailableSubtitles.Count > 0)
            {
                string language = "." + subtitle.AvailableSubtitles[0].TwoLetterISOLanguageName;
                subtitle.LoadSubRip(Path.ChangeExtension(mediaFileName, language + ".srt"), labelStyle);
            }
            else
            {
                return null;
            }
            return subtitle;
        }

        /// <summary>
        /// Replaces the lines with those of a SubRip file: numbered blocks of a
        /// "hh:mm:ss,mmm --> hh:mm:ss,mmm" line and text lines, a blank line between blocks. The
        /// cursor is put before the first line.
        /// </summary>
        public void LoadSubRip(string fileName, Style labelStyle)
        {
            Lines = new List<SubtitleLine>();
            string[] rows = ReadText(fileName).Split('\n').Select(row => row.TrimEnd('\r')).ToArray();
            for (int i = 0; i < rows.Length; i++)
            {
                int arrow = rows[i].IndexOf("-->");
                long from, to;
                if (arrow < 0 || !TryParseTime(rows[i].Substring(0, arrow), out from) || !TryParseTime(rows[i].Substring(arrow + 3), out to))
                    continue;

                var text = new List<string>();
                while (i + 1 < rows.Length && rows[i + 1].Trim().Length > 0)
                {
                    text.Add(rows[++i]);
                }
                Lines.Add(new SubtitleLine(from, to, string.Join(Environment.NewLine, text)) { LabelStyle = labelStyle });
            }
            _index = -1;
        }

        /// <summary>
        /// SubRip files name no encoding: a file that is not UTF-8 is read as Latin-1, as older
        /// subtitles often are.
        /// </summary>
        private static string ReadText(string fileName)
        {
            byte[] bytes = File.ReadAllBytes(fileName);
            try
            {
                return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
            }
            catch (DecoderFallbackException)
            {
                return Encoding.Latin1.GetString(bytes);
            }
        }

        private static bool TryParseTime(string text, out long milliseconds)
        {
            // A time may be followed by position coordinates, and some files use a dot.
            string time = text.Trim().Split(' ')[0].Replace('.', ',');
            TimeSpan span;
            bool parsed = TimeSpan.TryParseExact(time, @"hh\:mm\:ss\,fff", CultureInfo.InvariantCulture, out span);
            milliseconds = (long)span.TotalMilliseconds;
            return parsed;
        }

        public SubtitleLine GetFirst()
        {
            _index = 0;
            return Lines.Count > 0 ? Lines[0] : null;
        }

        public SubtitleLine GetNext()
        {
            if (_index + 1 >= Lines.Count)
                return null;
            _index++;
            return Lines[_index];
        }

        /// <summary>
        /// The first line that has not ended at the given time, for example after a seek; null
        /// when all have ended.
        /// </summary>
        public SubtitleLine GetNext(long milliseconds)
        {
            _index = Lines.FindIndex(line => line.To >= milliseconds);
            if (_index < 0)
            {
                _index = Lines.Count;
                return null;
            }
            return Lines[_index];
        }
    }

    /// <summary>
    /// One subtitle block. Text is the text as shown; a line with italic, bold or underline tags
    /// also gets FormattedText, built when first shown.
    /// </summary>
    public class SubtitleLine
    {
        private static readonly Regex _tag = new Regex("(<[^>]*>)");
        private static readonly Regex _formatTag = new Regex("^</?([ibu])>$", RegexOptions.IgnoreCase);

        private string _taggedText;
        private UIElement _formattedText;

        public SubtitleLine(long from, long to, string taggedText)
        {
            From = from;
            To = to;
            _taggedText = taggedText;
            Text = _tag.Replace(taggedText, string.Empty);
        }

        /// <summary>
        /// The style that FormattedText's label is built with.
        /// </summary>
        internal Style LabelStyle { get; set; }

        public long From { get; set; }
        public long To { get; set; }
        public string Text { get; set; }

        /// <summary>
        /// Null for a plain line; otherwise a label in the subtitle style and the configured font
        /// whose tagged parts are italic, bold or underlined.
        /// </summary>
        public UIElement FormattedText
        {
            get
            {
                if (_formattedText == null && _tag.Split(_taggedText).Any(part => _formatTag.IsMatch(part)))
                {
                    _formattedText = MakeFormattedText();
                }
                return _formattedText;
            }
        }

        private UIElement MakeFormattedText()
        {
            var textBlock = new TextBlock() { TextAlignment = TextAlignment.Center };
            bool italic = false, bold = false, underline = false;
            foreach (string part in _tag.Split(_taggedText))
            {
                Match match = _formatTag.Match(part);
                if (match.Success)
                {
                    bool on = !part.StartsWith("</");
                    switch (char.ToLower(match.Groups[1].Value[0]))
                    {
                        case 'i': italic = on; break;
                        case 'b': bold = on; break;
                        default: underline = on; break;
                    }
                }
                else if (part.Length > 0 && !_tag.IsMatch(part))
                {
                    var run = new Run(part);
                    if (italic) run.FontStyle = FontStyles.Italic;
                    if (bold) run.FontWeight = FontWeights.Bold;
                    if (underline) run.TextDecorations = TextDecorations.Underline;
                    textBlock.Inlines.Add(run);
                }
            }

            var label = new Label() { Style = LabelStyle, Content = textBlock };
            StateNavigator.Configuration.ApplySubtitleLabelStyle(label);
            return label;
        }
    }
}
