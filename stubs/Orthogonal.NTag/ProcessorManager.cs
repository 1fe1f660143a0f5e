// Replacement for the Orthogonal.NTag ID3 tag reader, which no registry here serves: the same
// calls, with the reading handed on to TagLibSharp.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Orthogonal.NTag
{
    /// <summary>
    /// The ID3 frames that the music library reads: title, album, original album, artist,
    /// original artist, composer, track and genre.
    /// </summary>
    public enum FrameID
    {
        TIT2,
        TALB,
        TOAL,
        TPE1,
        TOPE,
        TCOM,
        TRCK,
        TCON
    }

    /// <summary>
    /// Hands out a processor for each audio file whose type TagLibSharp reads.
    /// </summary>
    public class ProcessorManager
    {
        public ProcessorManager()
        {
        }

        /// <summary>
        /// TagLibSharp needs nothing started; kept for the callers' start and shut-down pair.
        /// </summary>
        public void Startup()
        {
        }

        public void Shutdown()
        {
        }

        /// <summary>
        /// Null when the file does not exist or is of a type that carries no tag known here.
        /// </summary>
        public TagProcessor GetProcessorForFile(string fileName)
        {
            string extension = Path.GetExtension(fileName).TrimStart('.').ToLowerInvariant();
            if (!File.Exists(fileName) || !TagLib.FileTypes.AvailableTypes.ContainsKey("taglib/" + extension))
                return null;
            return new TagProcessor();
        }
    }

    /// <summary>
    /// Reads the ID3v2 frames of one file; the file is read whole by OpenParse, so Close only
    /// forgets it.
    /// </summary>
    public class TagProcessor
    {
        private TagLib.File _file;

        /// <summary>
        /// Throws for a file that TagLibSharp cannot read; a file without an ID3v2 tag gives no
        /// frames.
        /// </summary>
        public ParseResults OpenParse(string fileName)
        {
            this._file = TagLib.File.Create(fileName);
            var frames = new TagFrames();
            var tag = this._file.GetTag(TagLib.TagTypes.Id3v2) as TagLib.Id3v2.Tag;
            if (tag != null)
            {
                foreach (TagLib.Id3v2.Frame frame in tag.GetFrames())
                {
                    string id = frame.FrameId.ToString();
                    string[] text = frame is TagLib.Id3v2.TextInformationFrame ? ((TagLib.Id3v2.TextInformationFrame)frame).Text : null;
                    if (text == null)
                        continue;
                    // A genre may be given by its number in the ID3 genre list.
                    if (id == "TCON")
                        text = text.Select(genre => TagLib.Genres.IndexToAudio(genre) ?? genre).ToArray();
                    frames.Add(id, string.Join("/", text));
                }
            }
            return new ParseResults() { Tag = new TagData() { Frames = frames } };
        }

        public void Close()
        {
            this._file?.Dispose();
            this._file = null;
        }
    }

    public class ParseResults
    {
        public TagData Tag { get; set; }
    }

    public class TagData
    {
        public TagFrames Frames { get; set; }
    }

    /// <summary>
    /// The frames of a tag in the order they stand in the file.
    /// </summary>
    public class TagFrames
    {
        /// <summary>
        /// The frames that hold the recording, original release or release date.
        /// </summary>
        private static readonly string[] _timeFrameIds = { "TDRC", "TYER", "TDOR", "TDRL" };

        private List<object> _frames = new List<object>();

        internal void Add(string id, string text)
        {
            this._frames.Add(new TextFrame() { FrameId = id, Text = text });
            DateTime timestamp;
            if (_timeFrameIds.Contains(id) && text.Length >= 4)
            {
                // A date is a year, optionally followed by -MM-DD and a time.
                if (text.Length == 4 && int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int year) && year > 0)
                    this._frames.Add(new TimeFrame() { Timestamp = new DateTime(year, 1, 1) });
                else if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out timestamp))
                    this._frames.Add(new TimeFrame() { Timestamp = timestamp });
            }
        }

        public TextFrame GetFirstTextFrame(FrameID id)
        {
            return this._frames.OfType<TextFrame>().FirstOrDefault(frame => frame.FrameId == id.ToString());
        }

        public T[] GetFramesByType<T>()
        {
            return this._frames.OfType<T>().ToArray();
        }
    }

    public class TextFrame
    {
        public string FrameId { get; set; }
        public string Text { get; set; }
    }

    public class TimeFrame
    {
        public DateTime Timestamp { get; set; }
    }
}
