/*
 * Models a movie entry that is either a single video file or a folder. It scans the configured
 * source folders into a flat list of such entries and enriches each one with metadata from the
 * .nfo and .movid files found beside the videos. GetMovieFileList walks each source folder
 * recursively, building one item per matching file and applying .nfo data and then .movid data.
 * BuildTreeAndAddInfo arranges that list into a tree and gives the same enrichment to folders
 * judged to hold one split movie. Several getters probe the disk lazily and cache what they find
 * in private fields: the poster path, the .nfo path and the folder-movie verdict. The display
 * strings, subtitle checks, thumbnail writers and SaveMovId read those same properties, and
 * SaveMovId writes XML that AddMovIdInformation reads back on the next scan.
 */
using System;
using System.Windows.Media.Imaging;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Xml;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Windows.Media;
using System.Globalization;

namespace MultiMediaCenter
{
    /// <summary>
    /// The [XmlIgnore] marks keep computed and image properties out of XML serialization. Public
    /// read/write properties without the mark, such as PosterFileName and PosterFileNameTemp, have
    /// their getters run by an XmlSerializer whenever one serializes an item.
    /// </summary>
    public class MovieItem : BaseItem<MovieItem>
    {
        /// <summary>
        /// Cached poster path. Once it is non-empty it is returned without touching the disk, and
        /// the setter writes it directly, so an assigned path always wins over any search.
        /// </summary>
        private string _posterFileName;
        /// <summary>
        /// Cached .nfo path. Null means not looked up yet or nothing found, so a search that found
        /// nothing runs again on the next read of NfoFileName.
        /// </summary>
        private string _nfoFileName;

        public string Year { get; set; }
        public string Plot { get; set; }
        public string ImdbRating { get; set; }
        public string Genre { get; set; }
        public string Runtime { get; set; }
        public string Resolution { get; set; }
        public string AudioNfo { get; set; }
        public string VideoNfo { get; set; }
        public Double? ResumePosition { get; set; }
        public DateTime? ResumeFromDate { get; set; }
        public int ResumeTrackNumber { get; set; }
        public DateTime? LastPlayed { get; set; }
        public int PlayCount { get; set; }
        public DateTime FoundDate { get; set; }

        private List<string> _directors;
        /// <summary>
        /// The getter never returns null because it creates an empty list on demand. The setter
        /// stores null for an empty list, so assigning either null or an empty list leaves a fresh
        /// empty list on the next read. AddMovIdInformation relies on this to clear the list and
        /// then refill it.
        /// </summary>
        public List<string> Directors
        {
            get
            {
                if (_directors == null)
                {
                    _directors = new List<string>();
                }

                return _directors;
            }
            set
            {
                if (value != null && value.Count == 0)
                {
                    _directors = null;
                }
                else
                {
                    _directors = value;
                }
            }
        }

        private List<string> _actors;
        /// <summary>
        /// Same lazy-list rules as Directors: reads never give null, and assigning null or an empty
        /// list resets it to a new empty list.
        /// </summary>
        public List<string> Actors
        {
            get
            {
                if (_actors == null)
                {
                    _actors = new List<string>();
                }

                return _actors;
            }
            set
            {
                if (value != null && value.Count == 0)
                {
                    _actors = null;
                }
                else
                {
                    _actors = value;
                }
            }
        }

        private List<string> _actresses;
        /// <summary>
        /// Same lazy-list rules as Directors and Actors.
        /// </summary>
        public List<string> Actresses
        {
            get
            {
                if (_actresses == null)
                {
                    _actresses = new List<string>();
                }

                return _actresses;
            }
            set
            {
                if (value != null && value.Count == 0)
                {
                    _actresses = null;
                }
                else
                {
                    _actresses = value;
                }
            }
        }

        public MovieItem()
        { }

        /// <summary>
        /// Copies the scalar metadata and path fields one by one. Directors, Actors, Actresses,
        /// ResumeTrackNumber, Children and the cached poster, .nfo and folder-movie values are not
        /// assigned here, so the copy recomputes its caches and reads empty name lists. ToList
        /// builds its flat result with this constructor.
        /// </summary>
        public MovieItem(MovieItem item)
        {
            Year = item.Year;
            Plot = item.Plot;
            ImdbRating = item.ImdbRating;
            FileName = item.FileName;
            FolderName = item.FolderName;
            SourcePath = item.SourcePath;
            Genre = item.Genre;
            Runtime = item.Runtime;
            Resolution = item.Resolution;
            AudioNfo = item.AudioNfo;
            VideoNfo = item.VideoNfo;
            ResumePosition = item.ResumePosition;
            ResumeFromDate = item.ResumeFromDate;
            LastPlayed = item.LastPlayed;
            PlayCount = item.PlayCount;
            FoundDate = item.FoundDate;
            Title = item.Title;
        }

        /// <summary>
        /// Derived from the free-text Genre on every read and never stored. SaveMovId writes this
        /// normalised form, so a Genre that is saved and reloaded comes back rewritten.
        /// </summary>
        [XmlIgnore]
        public List<String> Genres
        {
            get
            {
                List<String> list = new List<string>();

                if (String.IsNullOrEmpty(Genre)) return list;

                // Spaces split as well, so a two-word genre becomes two entries, e.g. "Film Noir"
                // gives "Film" and "Noir". The empty pieces produced by ", " pairs are dropped by
                // the length test below.
                var genreParts = Genre.Split(new char[] { ',', ' ', '/' });
                foreach (string genre in genreParts)
                {
                    // Some genres are in format like: [Genrename], Fix those.
                    string g = genre;
                    g = g.Replace("[", "");
                    g = g.Replace("]", "");
                    g = g.Replace("(", "");
                    g = g.Replace(")", "");
                    // Leading '-', '_' or '.' left over after splitting are cut, and the piece is
                    // lower cased so the capital can be rebuilt below. For example, "[SciFi]"
                    // becomes "scifi" and then "sci-fi".
                    g = g.TrimStart(new char[] { ' ', '-', '_', '.' }).Trim().ToLower();
                    g = g.Replace("scifi", "sci-fi");
                    
                    // Pieces of one character or less are skipped. The rest get an upper-case
                    // first letter, so "sci-fi" is listed as "Sci-fi" and "ACTION" as "Action".
                    if (g.Length > 1)
                    {
                        list.Add(g[0].ToString().ToUpper() + g.Substring(1));
                    }
                }

                return list;
            }
        }

        /// <summary>
        /// Null until IsFolderMovie is first read. After that the verdict stays fixed even if
        /// Children changes later.
        /// </summary>
        private bool? _isFolderMovie = null;
        [XmlIgnore]
        public bool IsFolderMovie
        {
            get
            {
                if (!_isFolderMovie.HasValue)
                {
                    // A folder with subfolders, with null or no children, or with more than three
                    // children is never treated as one movie.
                    if (HasSubfolder || Children == null || Children.Count > 3 || Children.Count == 0)
                    {
                        _isFolderMovie = false;
                    }
                    else
                    {
                        // Determine if movies is part of the same movie, ie if folder contains multiple cd/disc...
                        int minLength = 99999;
                        int maxLength = 0;
                        // Find the first part of the file (as basis for compare)
                        string name = Path.GetFileNameWithoutExtension(Children[0].FileName).ToLower();
                        // Children[0] supplies the reference prefix. For example, "Movie.CD1.avi"
                        // gives "movie.cd1", then "movie." once the disc marker goes, then "movi",
                        // the first (int)(6 × 0.67) = 4 characters.
                        name = RemoveDiscNoFromString(name);

                        if (name.Length > 3)
                        {
                            // Only use 2/3 of the length of file, as parts may be different at the end
                            name = name.Substring(0, (int)(name.Length * 0.67));
                        }

                        // Every file child must start with that prefix once its own disc marker is
                        // removed. Non-file children are skipped here, but Children[0] serves as
                        // the reference whatever its kind.
                        foreach (var m in Children)
                        {
                            if (m.IsFile)
                            {
                                string temp = Path.GetFileNameWithoutExtension(m.FileName);
                                if (temp.Length > maxLength) maxLength = temp.Length;
                                if (temp.Length < minLength) minLength = temp.Length;
                                // A mismatch sets the verdict to false. The loop keeps running,
                                // but the check below then leaves the value unchanged.
                                if (!RemoveDiscNoFromString(temp).StartsWith(name))
                                {
                                    _isFolderMovie = false;
                                }
                            }
                        }

                        // The raw name lengths, disc markers included, may differ by at most two,
                        // e.g. "movie.cd1" and "movie.cd2" (9 and 9) pass. If no child is a file
                        // the bounds stay at 99999 and 0, so the verdict is false.
                        if (!_isFolderMovie.HasValue)
                        {
                            if (Math.Abs(maxLength - minLength) < 3)
                            {
                                _isFolderMovie = true;
                            }
                            else
                            {
                                _isFolderMovie = false;
                            }
                        }
                    }
                }

                return _isFolderMovie.Value;
            }
        }

        /// <summary>
        /// Lower cases the name and deletes disc1 to disc3 and cd1 to cd3 wherever they appear, so
        /// "Film-CD2" gives "film-". The markers are removed even from inside a longer word.
        /// </summary>
        private string RemoveDiscNoFromString(string start)
        {
            start = start.ToLower().Replace("disc1", "");
            start = start.ToLower().Replace("disc2", "");
            start = start.ToLower().Replace("disc3", "");
            start = start.ToLower().Replace("cd1", "");
            start = start.ToLower().Replace("cd2", "");
            start = start.ToLower().Replace("cd3", "");
            return start;
        }

        [XmlIgnore]
        public ImageSource PosterImage { get; set; }
        /// <summary>
        /// Path of a generated thumbnail in the cache folder. Unlike PosterImage, this property is
        /// included in XML serialization.
        /// </summary>
        public string PosterFileNameTemp { get; set; }

        /// <summary>
        /// Passes the poster, a new GUID-named .jpg path in VideoCache, and 200 and 200 to
        /// Utility.ResizeImage. PosterFileNameTemp changes only after that call returns, so any
        /// exception leaves it as it was.
        /// </summary>
        public void SavePosterImageThumbnail()
        {
            if (!String.IsNullOrEmpty(PosterFileName))
            {
                try
                {
                    string folder = StateNavigator.BaseDirectory + "VideoCache";
                    if (!Directory.Exists(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }
                    string temp = folder + "\\" + Guid.NewGuid().ToString() + ".jpg";
                    Utility.ResizeImage(PosterFileName, temp, 200, 200);
                    PosterFileNameTemp = temp;
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Only a found path is cached, so each read that finds nothing searches the disk again.
        /// Files and folder-movies try the video's own name and then any image in FolderName. Plain
        /// folders try only an image named after their Title, e.g. "Comedies.jpg" inside the folder
        /// itself.
        /// </summary>
        public string PosterFileName
        {
            get
            {
                // return _posterFileName if set
                if (!String.IsNullOrEmpty(_posterFileName))
                {
                    return _posterFileName;
                }

                // Files and folder-movies share the search below. A folder-movie skips the
                // same-name probe and goes straight to the folder-wide search.
                if (IsFile || IsFolderMovie)
                {
                    // Determine file names without extensions
                    if (!IsFolder)
                    {
                        // Same-name images are tried in the order jpg, png, gif, bmp. For example,
                        // for "D:\Films\Alien.avi" the first probe is "D:\Films\Alien.jpg".
                        string defaultFileName = FolderName + "\\" +  Path.GetFileNameWithoutExtension(FileName);

                        // Try find _posterFileName with the same name as the video and an image extension
                        if (File.Exists(defaultFileName + ".jpg"))
                        {
                            _posterFileName = defaultFileName + ".jpg";
                        }
                        else if (File.Exists(defaultFileName + ".png"))
                        {
                            _posterFileName = defaultFileName + ".png";
                        }
                        else if (File.Exists(defaultFileName + ".gif"))
                        {
                            _posterFileName = defaultFileName + ".gif";
                        }
                        else if (File.Exists(defaultFileName + ".bmp"))
                        {
                            _posterFileName = defaultFileName + ".bmp";
                        }

                        // return _posterFileName if set
                        if (!String.IsNullOrEmpty(_posterFileName))
                        {
                            return _posterFileName;
                        }
                    }

                    // Not found find by search for jpg/png/gif/bmp in same folder
                    try
                    {
                        // Takes the first image of the first extension that has any, searching
                        // FolderName only and not its subfolders. Directory.GetFiles promises no
                        // order, so with several images the pick is whichever it lists first. A
                        // directory error returns an empty string, which is not cached.
                        var files = Directory.GetFiles(FolderName, "*.jpg");
                        if (files.Length < 1) files = Directory.GetFiles(FolderName, "*.png");
                        if (files.Length < 1) files = Directory.GetFiles(FolderName, "*.gif");
                        if (files.Length < 1) files = Directory.GetFiles(FolderName, "*.bmp");
                        if (files.Length > 0)
                        {
                            _posterFileName = files[0];
                            return _posterFileName;
                        }
                    }
                    catch
                    {
                        return String.Empty;
                    }
                }
                else if (IsFolder)
                {
                    // Find by moviefoldername
                    string defaultFileName = FolderName + "\\" + Title;

                    // Try find _posterFileName with the folder title and an image extension
                    if (File.Exists(defaultFileName + ".jpg"))
                    {
                        _posterFileName = defaultFileName + ".jpg";
                    }
                    else if (File.Exists(defaultFileName + ".png"))
                    {
                        _posterFileName = defaultFileName + ".png";
                    }
                    else if (File.Exists(defaultFileName + ".gif"))
                    {
                        _posterFileName = defaultFileName + ".gif";
                    }
                    else if (File.Exists(defaultFileName + ".bmp"))
                    {
                        _posterFileName = defaultFileName + ".bmp";
                    }

                    // return _posterFileName if set
                    if (!String.IsNullOrEmpty(_posterFileName))
                    {
                        return _posterFileName;
                    }
                }

                return String.Empty;
            }
            set
            {
                _posterFileName = value;
            }
        }

        /// <summary>
        /// Loads the file through NfoLoader on every read, with no caching. Returns an empty string
        /// when no .nfo path is known or the file no longer exists.
        /// </summary>
        [XmlIgnore]
        public string Nfo
        {
            get
            {
                if (!String.IsNullOrEmpty(NfoFileName) && File.Exists(NfoFileName))
                {
                    return NfoLoader.LoadNfoFile(NfoFileName);
                }

                return String.Empty;
            }
        }

        /// <summary>
        /// Tries the cached path, then the video's own name with .nfo, then the first .nfo in
        /// FolderName. Returns null when none exists and an empty string on a directory error.
        /// </summary>
        [XmlIgnore]
        public string NfoFileName
        {
            get
            {
                // Return _nfoFileName if set
                if (_nfoFileName != null)
                {
                    return _nfoFileName;
                }

                if (IsFile)
                {
                    // For example, "D:\Films\Alien.avi" gives "D:\Films\Alien.nfo".
                    string nfoFileName = FileName.Replace(Path.GetExtension(FileName), ".nfo");
                    if (File.Exists(nfoFileName))
                    {
                        _nfoFileName = nfoFileName;
                    }
                }

                // Not found file with same file name as video. Search for first nfo-file in video (folder)
                if (_nfoFileName == null)
                {
                    try
                    {
                        var files = Directory.GetFiles(FolderName, "*.nfo");
                        if (files.Length > 0)
                        {
                            _nfoFileName = files[0];
                        }
                    }
                    catch
                    {
                        return String.Empty;
                    }
                }

                return _nfoFileName;
            }
        }

        /// <summary>
        /// Looks only at direct children, matching Title case-insensitively and skipping anything
        /// that is not a folder. The first match wins, and the result is null if nothing matches.
        /// </summary>
        public MovieItem GetFolderByTitle(string title)
        {
            foreach (var vc in Children)
            {
                if (String.Compare(vc.Title, title, StringComparison.OrdinalIgnoreCase) == 0 && vc.IsFolder)
                {
                    return vc;
                }
            }

            return null;
        }
        
        /// <summary>
        /// For a file, asks Subtitle about the video when it exists on disk and otherwise returns
        /// an empty list. A folder-movie defers to its first child, and a plain folder gets null.
        /// The display properties call this only when !IsFolder or IsFolderMovie holds.
        /// </summary>
        public List<CultureInfo> ListAvailableSubtitleLanguages()
        {
            if (!IsFolder)
            {
                if (File.Exists(FileName))
                {
                    return Subtitle.ListAvailableSubtitleLanguages(FileName);
                }
                else
                {
                    return new List<CultureInfo>();
                }
            }
            else if (IsFolderMovie && Children.Count > 0)
            {
                return Children[0].ListAvailableSubtitleLanguages();
            }

            return null;
        }

        /// <summary>
        /// A folder-movie counts only when every child has a default subtitle, checked recursively
        /// through this same property. Plain folders report false.
        /// </summary>
        [XmlIgnore]
        public bool IsDefaultSubtitlesAvailable
        {
            get
            {
                if (IsFile)
                {
                    return Subtitle.GetDefaultSubtitle(FileName) != null;
                }
                else if (IsFolderMovie)
                {
                    foreach (MovieItem m in Children)
                    {
                        if (!m.IsDefaultSubtitlesAvailable)
                        {
                            return false;
                        }
                    }

                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Starts with a Title line. Files and folder-movies then get subtitle, year, rating and
        /// genre lines, while plain folders get a child count. The subtitle line lists each
        /// language's DisplayName followed by a space, plus " + unknown language" when a default
        /// subtitle also exists.
        /// </summary>
        [XmlIgnore]
        public string DisplayInformationShort
        {
            get
            {
                string s = Title + Environment.NewLine;

                if (!IsFolder || IsFolderMovie)
                {
                    var subtitleLanguages = ListAvailableSubtitleLanguages();
                    if (subtitleLanguages.Count > 0)
                    {
                        s += Environment.NewLine + "Subtitles: ";
                        foreach (var ci in subtitleLanguages)
                        {
                            s += ci.DisplayName + " ";
                        }
                        if (IsDefaultSubtitlesAvailable) s += " + unknown language";
                    }
                    else if (IsDefaultSubtitlesAvailable)
                    {
                        s += Environment.NewLine + "Subtitles: Yes";
                    }

                    if (!String.IsNullOrEmpty(Year))
                    {
                        s += Environment.NewLine + "Year: " + Year;
                    }

                    if (!String.IsNullOrEmpty(ImdbRating))
                    {
                        s += Environment.NewLine + "IMDB rating: " + ImdbRating;
                    }

                    if (!String.IsNullOrEmpty(Genre))
                    {
                        s += Environment.NewLine + "Genre: " + Genre;
                    }
                }
                else if (IsFolder)
                {
                    // This leaves a blank line between the title and the count, because the final
                    // Trim strips only the two ends of the string.
                    s += Environment.NewLine;

                    if (Children.Count == 1)
                    {
                        s += "Folder contains one item";
                    }
                    else
                    {
                        s += "Folder contains " + Children.Count.ToString() + " items";
                    }
                }

                return s.Trim();
            }
        }

        /// <summary>
        /// Long form without the title: metadata lines, then the file name and size for a single
        /// file or a folder-movie with one child, then the plot after a blank line. Plain folders
        /// instead list up to 30 child titles.
        /// </summary>
        [XmlIgnore]
        public string DisplayInformation
        {
            get
            {
                string s = "";

                if (!IsFolder || IsFolderMovie)
                {
                    var subtitleLanguages = ListAvailableSubtitleLanguages();
                    if (subtitleLanguages.Count > 0)
                    {
                        s += Environment.NewLine + "Subtitles: ";
                        foreach (var ci in subtitleLanguages)
                        {
                            s += ci.DisplayName + " ";
                        }
                        if (IsDefaultSubtitlesAvailable) s += " + unknown language";
                    }
                    else if (IsDefaultSubtitlesAvailable)
                    {
                        s += Environment.NewLine + "Subtitles: Yes";
                    }

                    if (!String.IsNullOrEmpty(Year))
                    {
                        s += Environment.NewLine + "Year: " + Year;
                    }

                    if (!String.IsNullOrEmpty(ImdbRating))
                    {
                        s += Environment.NewLine + "IMDB rating: " + ImdbRating;
                    }

                    if (!String.IsNullOrEmpty(Runtime))
                    {
                        s += Environment.NewLine + "Runtime: " + Runtime;
                    }

                    if (!String.IsNullOrEmpty(Resolution))
                    {
                        s += Environment.NewLine + "Resolution: " + Resolution;
                    }

                    if (!String.IsNullOrEmpty(Genre))
                    {
                        s += Environment.NewLine + "Genre: " + Genre;
                    }

                    if (!String.IsNullOrEmpty(VideoNfo))
                    {
                        s += Environment.NewLine + "Video: " + VideoNfo;
                    }

                    if (!String.IsNullOrEmpty(AudioNfo))
                    {
                        s += Environment.NewLine + "Audio: " + AudioNfo;
                    }

                    if (PlayCount > 0)
                    {
                        s += Environment.NewLine + "Play count: " + PlayCount.ToString();
                    }

                    if (!IsFolder)
                    {
                        s += Environment.NewLine + "File name: " + FileName;
                    }
                    else if (IsFolderMovie && Children.Count == 1)
                    {
                        s += Environment.NewLine + "File name: " + Children[0].FileName;
                    }

                    // The size comes from FileSizeForDisplay only for a file or a folder-movie
                    // with exactly one child. Multi-part movies show neither a file name nor a
                    // size.
                    if (IsFile)
                    {
                        s += Environment.NewLine + "File size: " + FileSizeForDisplay;
                    }
                    else if (IsFolderMovie && Children.Count == 1)
                    {
                        s += Environment.NewLine + "File size: " + Children[0].FileSizeForDisplay;
                    }

                    if (!String.IsNullOrEmpty(Plot))
                    {
                        s += Environment.NewLine + Environment.NewLine + Plot;
                    }
                }
                else if (IsFolder)
                {
                    s += Environment.NewLine;

                    if (Children.Count == 1)
                    {
                        s += "Folder contains one item: " + Children[0].Title;
                    }
                    else
                    {
                        s += "Folder contains " + Children.Count.ToString() + " items" + Environment.NewLine;

                        // List childrens (maximum 30)
                        int i = 0;
                        // Every child is counted but only the first 30 are listed. The " ..." is
                        // added only when there are 31 or more, so exactly 30 children show all 30
                        // with no dots.
                        foreach (var c in Children)
                        {

                            if (i < 30)
                            {
                                s += " - " + c.Title + Environment.NewLine;
                            }
                            i++;
                        }

                        // Add a three dots after list if more items
                        if (i > 30) s += " ...";
                    }
                }

                // Replace all environment newlines with a uniq string
                // Then remove orignal string (to remove \r and \n strings)
                // Then remove environment newlines with newlines.
                string repl = "___@@@@__________@";
                // Environment.NewLine is replaced first, so a "\r\n" pair becomes one placeholder
                // rather than two and yields a single line break. A stray "\r" or "\n" inside text
                // such as Plot becomes a full Environment.NewLine.
                s = s.Replace(Environment.NewLine, repl);
                s = s.Replace("\r", repl);
                s = s.Replace("\n", repl);
                s = s.Replace(repl, Environment.NewLine);

                return s.Trim();
            }
        }

        // Find all video-file(s) or folder that matches fileTypes to folders in sourceFolders
        // movies/videos can be files or folders
        public static List<MovieItem> GetMovieFileList()
        {
            List<string> fileTypes = new List<string>();
            List<string> folders = new List<string>();
            Configuration configuration = StateNavigator.Configuration;

            List<MovieItem> movieList = new List<MovieItem>();

            // Extensions are upper cased and trimmed, then compared with Path.GetExtension, whose
            // result includes the dot. An entry therefore matches only when written like ".avi".
            foreach (string f in configuration.Video.FileTypes)
            {
                fileTypes.Add(f.ToUpper().Trim());
            }

            foreach (string f in configuration.Video.SourceFolders)
            {
                folders.Add(f.Trim());
            }

            // Each source is scanned on its own. An error stops the rest of that source but not
            // the others, and files already added from it stay in movieList.
            foreach (string source in folders)
            {
                try
                {
                    if (Directory.Exists(source))
                    {
                        // Get all files in this folder
                        foreach (string fileName in Directory.GetFiles(source))
                        {
                            if (fileTypes.Contains(Path.GetExtension(fileName).ToUpper()))
                            {
                                // Files directly in the source and files found under it by
                                // AddMovieFolder all get the configured source root as SourcePath.
                                AddMovieItem(movieList, fileName, source);
                            }
                        }

                        // Add all movies in sub-folders
                        foreach (string folder in Directory.GetDirectories(source))
                        {
                            AddMovieFolder(fileTypes, folder, movieList, source);
                        }
                    }
                }
                catch
                {
                }
            }

            // Sort files by filename
            var sorted = movieList.OrderBy(m => m.FileName);
            return sorted.ToList();
        }

        /// <summary>
        /// Removes the characters : * ? / \ and trims the result, e.g. "Alien: Director's Cut"
        /// becomes "Alien Director's Cut".
        /// </summary>
        private string StripIllegalCharactersFromFileName(string fileName)
        {
            return fileName.Replace(":", "").Replace("*", "").Replace("?", "").Replace("/", "").Replace("\\", "").Trim();
        }

        /// <summary>
        /// Builds a movie_info document from the current fields, taking genres from the Genres
        /// property so the normalised list is what gets saved. A null Year, ImdbRating or Plot is
        /// written as an empty element, which AddMovIdInformation later reads back as an empty
        /// string.
        /// </summary>
        public void SaveMovId()
        {
            XElement doc = new XElement("movie_info",
                new XElement("title", Title),
                new XElement("year", Year),
                new XElement("rating", ImdbRating),
                new XElement("genres", Genres.Select(genre => new XElement("genre", genre))),
                new XElement("directors", Directors.Select(director => new XElement("director", director))),
                new XElement("actors", Actors.Select(actor => new XElement("actor", actor))),
                new XElement("actresses", Actresses.Select(actress => new XElement("actress", actress))),
                new XElement("plot", Plot)
            );

            String fileName = null;

            // A file gets a .movid beside it, and a folder-movie with one child uses that child's
            // name. A multi-part folder-movie uses its stripped Title inside its folder, e.g.
            // "D:\Films\Alien\Alien.movid". Plain folders get nothing written.
            if (IsFile)
            {
                fileName = FileName.Replace(Path.GetExtension(FileName), ".movid");
            }
            else if (IsFolderMovie)
            {
                if (Children.Count == 1)
                {
                    fileName = Children[0].FileName.Replace(Path.GetExtension(Children[0].FileName), ".movid");
                }
                else
                {
                    fileName = FolderName + "\\" + StripIllegalCharactersFromFileName(Title) + ".movid";
                }
            }

            if (fileName != null)
            {
                try
                {
                    // The new text is written beside the old file first, so a failed write leaves
                    // the old .movid in place; the error is swallowed.
                    File.WriteAllText(fileName + ".tmp", doc.ToString());
                    if (File.Exists(fileName))
                    {
                        File.Delete(fileName);
                    }
                    File.Move(fileName + ".tmp", fileName);
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Finds an existing .movid by SaveMovId's naming rules, and folder-movies fall back to any
        /// *.movid in the folder. Returns an empty string, never null, when nothing is found, and a
        /// plain folder always gets an empty string.
        /// </summary>
        public string GetMovIdFileName()
        {
            if (IsFile)
            {
                string fileName = FileName.Replace(Path.GetExtension(FileName), ".movid");
                if (File.Exists(fileName))
                {
                    return fileName;
                }
            }
            else if (IsFolderMovie)
            {
                // Add .movid file
                if (Children.Count == 1)
                {
                    string fileName = Children[0].FileName.Replace(Path.GetExtension(Children[0].FileName), ".movid");
                    if (File.Exists(fileName))
                    {
                        return fileName;
                    }
                }

                try
                {
                    string[] filenames = Directory.GetFiles(FolderName, "*.movid");
                    if (filenames.Length > 0)
                    {
                        return filenames[0];
                    }
                }
                catch
                {
                    return String.Empty;
                }
            }

            return String.Empty;
        }

        /// <summary>
        /// Each matching file becomes one item whose Title is the bare file name, e.g. "Alien.avi"
        /// gives "Alien", until a .movid title replaces it.
        /// </summary>
        private static void AddMovieItem(List<MovieItem> movies, string fileName, string parentFolder)
        {
            MovieItem movieItem = new MovieItem();
            movieItem.FileName = fileName;
            movieItem.Title = Path.GetFileNameWithoutExtension(fileName);
            movieItem.FolderName = Path.GetDirectoryName(fileName);
            // SourcePath is the configured root, not the immediate folder, even for files found
            // several levels down.
            movieItem.SourcePath = parentFolder;
            // The .nfo is applied before the .movid, so the values saved in the movid override
            // those from the nfo.
            AddNfoInformation(movieItem, movieItem.FileName.Replace(Path.GetExtension(movieItem.FileName), ".nfo"));
            AddMovIdInformation(movieItem, movieItem.FileName.Replace(Path.GetExtension(movieItem.FileName), ".movid"));

            movies.Add(movieItem);
        }

        // Recursive search after movie files in a directory and all sub-files and add the movies the the List
        private static void AddMovieFolder(List<string> fileTypes, string folder, List<MovieItem> movies, string parentFolder)
        {
            // One try block covers the whole folder, so if listing its files fails, its subfolders
            // are skipped too. Each recursive call has its own try, so a failing subfolder does
            // not stop its siblings.
            try
            {
                // Get all files in this folder
                foreach (string fileName in Directory.GetFiles(folder))
                {
                    if (fileTypes.Contains(Path.GetExtension(fileName).ToUpper()))
                    {
                        AddMovieItem(movies, fileName, parentFolder);
                    }
                }

                // Add all movies in sub-folders
                foreach (string subFolder in Directory.GetDirectories(folder))
                {
                    AddMovieFolder(fileTypes, subFolder, movies, parentFolder);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only elements present in the file overwrite fields, so a .movid without &lt;year&gt;
        /// keeps the Year taken from the .nfo. A load error is swallowed and leaves the item
        /// unchanged.
        /// </summary>
        private static void AddMovIdInformation(MovieItem movieItem, string movIdFileName)
        {
            if (File.Exists(movIdFileName))
            {
                XmlDocument doc = new XmlDocument();
                try
                {
                    doc.Load(movIdFileName);
                    if (doc.DocumentElement.SelectSingleNode("title") != null) movieItem.Title = doc.DocumentElement.SelectSingleNode("title").InnerText.Trim();
                    if (doc.DocumentElement.SelectSingleNode("year") != null) movieItem.Year = doc.DocumentElement.SelectSingleNode("year").InnerText.Trim();
                    if (doc.DocumentElement.SelectSingleNode("rating") != null) movieItem.ImdbRating = doc.DocumentElement.SelectSingleNode("rating").InnerText.Trim();
                    if (doc.DocumentElement.SelectSingleNode("plot") != null) movieItem.Plot = doc.DocumentElement.SelectSingleNode("plot").InnerText.Trim();

                    if (doc.DocumentElement.SelectSingleNode("genres/genre") != null)
                    {
                        // The .movid's genres replace any set earlier; each is prefixed "/", so the
                        // Trim below removes the leading separator, e.g. "/Drama/Comedy" gives
                        // "Drama/Comedy".
                        movieItem.Genre = null;
                        foreach (XmlNode g in doc.DocumentElement.SelectNodes("genres/genre"))
                        {
                            movieItem.Genre += "/" + g.InnerText.Trim();
                        }
                        movieItem.Genre = movieItem.Genre.Trim('/', ' ', ',');
                    }

                    if (doc.DocumentElement.SelectSingleNode("directors/director") != null)
                    {
                        // Assigning null clears the list, and the getter then hands back a new
                        // empty list. Add below therefore fills a fresh list rather than appending
                        // to earlier values.
                        movieItem.Directors = null;
                        foreach (XmlNode d in doc.DocumentElement.SelectNodes("directors/director"))
                        {
                            movieItem.Directors.Add(d.InnerText.Trim());
                        }
                    }

                    if (doc.DocumentElement.SelectSingleNode("actors/actor") != null)
                    {
                        movieItem.Actors = null;
                        foreach (XmlNode a in doc.DocumentElement.SelectNodes("actors/actor"))
                        {
                            movieItem.Actors.Add(a.InnerText.Trim());
                        }
                    }

                    if (doc.DocumentElement.SelectSingleNode("actresses/actress") != null)
                    {
                        movieItem.Actresses = null;
                        foreach (XmlNode a in doc.DocumentElement.SelectNodes("actresses/actress"))
                        {
                            movieItem.Actresses.Add(a.InnerText.Trim());
                        }
                    }
                }
                catch
                {
                }
            }
        }

        // Find the tag-input value in an array of nfo-lines. 
        // Works by returning all chars after the tag until a char outside the allowed set
        // (space, some punctuation, lower case letters and digits of the lower cased line) is found.
        private static string GetTagFromNfoLines(string[] lines, string tag)
        {
            // Matching ignores case and uses the first line that contains the tag anywhere. For
            // example, "Rating: 8.1/10" stops at '/', giving "Rating: 8.1", then " 8.1" after
            // cutting the tag plus one character, then "8.1".
            tag = tag.ToLower();

            // Iterate nfo-lines
            foreach (var line in lines)
            {
                string tempLine = line.ToLower();
                // The tag is found as a substring, so "Audio" also matches an "Audio codec" or
                // "Audio bitrate" line, whichever comes first in the file.
                if (tempLine.Contains(tag))
                {
                    // Find the first occurence of TAG and trim the line
                    tempLine = tempLine.Substring(tempLine.IndexOf(tag));

                    // Find position of the first char not in the allowed set after TAG
                    int i = 0;
                    while (i < tempLine.Length && " .[]:-,&()abcdefghijlkmnopqrstuvwxyzæøå0123456789".Contains(tempLine[i])) i++;

                    // Take the value from the original (not lower) cased line
                    string value = line.Substring(line.Length - tempLine.Length, i);
                    // The tag plus one character must leave something, so a bare "Genre:" line
                    // returns null. That first matching line ends the search even if a later line
                    // holds a value.
                    if (value.Length > tag.Length + 1)
                    {
                        // Remove the tag (plus one char)
                        value = value.Substring(tag.Length + 1);

                        // Remove weird chars
                        while (value.Length > 0 && " .:".Contains(value[0])) value = value.Substring(1);
                    }
                    else
                    {
                        return null;
                    }

                    // Remove everything from the last run of four spaces
                    if (value.LastIndexOf("    ") > 0)
                    {
                        // For example, "Runtime: 112 min    Size: 700" reaches here as "112 min
                        // Size: 700" and is cut to "112 min".
                        value = value.Substring(0, value.LastIndexOf("    "));
                    }

                    // Add extracted value, trim and return.
                    return value.Trim();
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the whole file as ASCII and maps known labels onto fields. A label that is not
        /// found leaves its field as it was.
        /// </summary>
        private static void AddNfoInformation(MovieItem movieItem, string nfoFileName)
        {
            if (File.Exists(nfoFileName))
            {
                string[] lines = File.ReadAllLines(nfoFileName, Encoding.ASCII);

                string value = GetTagFromNfoLines(lines, "Genre");
                if (!String.IsNullOrEmpty(value)) movieItem.Genre = value;

                // All three spellings are tried and each non-empty hit overwrites Year, so the
                // last one found wins. The value is whatever text follows the label, not
                // necessarily a bare year.
                value = GetTagFromNfoLines(lines, "THEATRE DATE");
                if (!String.IsNullOrEmpty(value)) movieItem.Year = value;
                value = GetTagFromNfoLines(lines, "THEATERDATE");
                if (!String.IsNullOrEmpty(value)) movieItem.Year = value;
                value = GetTagFromNfoLines(lines, "THEATER DATE");
                if (!String.IsNullOrEmpty(value)) movieItem.Year = value;

                value = GetTagFromNfoLines(lines, "RATiNG");
                if (!String.IsNullOrEmpty(value)) movieItem.ImdbRating = value;
                value = GetTagFromNfoLines(lines, "RunTime");
                if (!String.IsNullOrEmpty(value)) movieItem.Runtime = value;

                value = GetTagFromNfoLines(lines, "Resolution");
                if (!String.IsNullOrEmpty(value)) movieItem.Resolution = value;

                // Get audio:
                value = GetTagFromNfoLines(lines, "Audio codec");
                // Audio and video each take the first non-empty result of codec, then bitrate,
                // then the bare label. The fallbacks run only while the field is still empty.
                if (!String.IsNullOrEmpty(value)) movieItem.AudioNfo = value;
                if (String.IsNullOrEmpty(movieItem.AudioNfo))
                {
                    value = GetTagFromNfoLines(lines, "Audio bitrate");
                    if (!String.IsNullOrEmpty(value)) movieItem.AudioNfo = value;
                }
                if (String.IsNullOrEmpty(movieItem.AudioNfo))
                {
                    value = GetTagFromNfoLines(lines, "Audio");
                    if (!String.IsNullOrEmpty(value)) movieItem.AudioNfo = value;
                }

                // Get video:
                value = GetTagFromNfoLines(lines, "Video codec");
                if (!String.IsNullOrEmpty(value)) movieItem.VideoNfo = value;
                if (String.IsNullOrEmpty(movieItem.VideoNfo))
                {
                    value = GetTagFromNfoLines(lines, "Video bitrate");
                    if (!String.IsNullOrEmpty(value)) movieItem.VideoNfo = value;
                }
                if (String.IsNullOrEmpty(movieItem.VideoNfo))
                {
                    value = GetTagFromNfoLines(lines, "Video");
                    if (!String.IsNullOrEmpty(value)) movieItem.VideoNfo = value;
                }
            }
        }

        /// <summary>
        /// BuildTree(movies, title) supplies the root. Each folder judged a folder-movie then gets
        /// the first .nfo and then the first .movid from its own folder, so .movid values win, and
        /// every folder's children are re-sorted by Title.
        /// </summary>
        public static MovieItem BuildTreeAndAddInfo(List<MovieItem> movies, string title)
        {
            MovieItem root = BuildTree(movies, title);

            foreach (var m in root.AsList())
            {
                if (m.IsFolder)
                {
                    // If IsFolderMovie was not read earlier, reading it here fixes its cached
                    // verdict from the children the folder has at this point.
                    if (m.IsFolderMovie)
                    {
                        try
                        {
                            // Add .nfo file
                            var files = Directory.GetFiles(m.FolderName, "*.nfo");
                            if (files.Length > 0)
                            {
                                AddNfoInformation(m, files[0]);
                            }

                            // Add .movid file
                            files = Directory.GetFiles(m.FolderName, "*.movid");
                            if (files.Length > 0)
                            {
                                AddMovIdInformation(m, files[0]);
                            }
                        }
                        catch
                        {
                        }
                    }

                    // Sorting replaces Children with a new list. The folder-movie verdict cached
                    // above is not recomputed.
                    var sorted = m.Children.OrderBy(item => item.Title);
                    m.Children = sorted.ToList();
                }
            }

            return root;
        }

        /// <summary>
        /// Walks depth-first in pre-order, adding each child before its descendants. With
        /// useShallowCopy the added items are copy-constructor copies, while the recursion still
        /// follows the originals' Children.
        /// </summary>
        private void AddSubItems(MovieItem item, List<MovieItem> list, bool useShallowCopy)
        {
            foreach (var m in item.Children)
            {
                if (useShallowCopy)
                {
                    list.Add(new MovieItem(m));
                }
                else
                {
                    list.Add(m);
                }

                if (m.Children != null && m.Children.Count > 0)
                {
                    AddSubItems(m, list, useShallowCopy);
                }
            }
        }
        /// <summary>
        /// Returns every descendant, but not the item itself, as copies, so property edits on the
        /// returned items do not reach the tree. An item with null Children gives an empty list.
        /// </summary>
        public List<MovieItem> ToList()
        {
            List<MovieItem> list = new List<MovieItem>();
            if (Children != null)
            {
                AddSubItems(this, list, true);
            }

            return list;
        }

        /// <summary>
        /// Adds files and folder-movies as whole units and descends only into plain folders, so the
        /// parts inside a folder-movie are never listed separately. The items added are the
        /// originals, not copies.
        /// </summary>
        private void AddSubItemsDoNotExpandMovieFolders(MovieItem item, List<MovieItem> list)
        {
            foreach (var m in item.Children)
            {
                if (m.IsFolderMovie || m.IsFile)
                {
                    list.Add(m);
                }
                if (m.IsFolder && !m.IsFolderMovie)
                {
                    AddSubItemsDoNotExpandMovieFolders(m, list);
                }
            }
        }

        public List<MovieItem> AsListDoNotExpandMovieFolders()
        {
            List<MovieItem> list = new List<MovieItem>();
            if (Children != null)
            {
                AddSubItemsDoNotExpandMovieFolders(this, list);
            }

            return list;
        }

        /// <summary>
        /// Distinct drops repeated entries under MovieItem's default equality comparer.
        /// </summary>
        public List<MovieItem> GetMovieItems()
        {
            return AsListDoNotExpandMovieFolders().Distinct().ToList();
        }

        /// <summary>
        /// Searches the items from this item's own AsList for a folder whose Children holds this
        /// item. Find returns null when none matches.
        /// </summary>
        public MovieItem GetParent()
        {
            // Find item with item as child
            return this.AsList().Find(p => p.IsFolder && p.Children.Contains(this));
        }
        
        public double GetRatingAsDouble()
        {
            if (!String.IsNullOrEmpty(ImdbRating))
            {
                string s = ImdbRating.Trim();

                // Keeps only the text before the first space, e.g. "7.5 /10" parses as 7.5; a dot
                // or a comma is the decimal separator, whatever the current culture.
                if (s.IndexOf(" ") > 0)
                {
                    s = s.Substring(0, s.IndexOf(" ")).Trim();
                }

                double d;
                if (Double.TryParse(s.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d))
                {
                    return d;
                }
            }

            // Empty, missing or unparsable ratings give 0, e.g. "N/A" or "8/10".
            return 0;
        }

        /// <summary>
        /// A folder-movie answers with its first child's path, and a plain folder gives null.
        /// </summary>
        public string GetFirstFileName()
        {
            if (IsFile)
            {
                return FileName;
            }
            else if (IsFolderMovie)
            {
                return Children[0].FileName;
            }

            return null;
        }

        /// <summary>
        /// Reading this creates the cache folder as a side effect. BaseDirectory is joined to
        /// "VideoCache" with no separator added.
        /// </summary>
        public static string CacheXmlFile
        {
            get
            {
                string folder = StateNavigator.BaseDirectory + "VideoCache";
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                return folder + "\\VideoList.xml";
            }
        }

        /// <summary>
        /// Decodes the poster and uses its embedded thumbnail when it has one; otherwise the first
        /// frame is scaled to 150 pixels high. The result is written to the GUID-named .jpg set
        /// below.
        /// </summary>
        internal void SaveThumbNailImage(string directory)
        {
            BitmapSource thumbNail = null;
            if (!String.IsNullOrEmpty(PosterFileName))
            {
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // The temp name is set before decoding and cleared again on failure, so it names
                // only a written thumbnail.
                PosterFileNameTemp = directory + "\\" + Guid.NewGuid().ToString() + ".jpg";

                MemoryStream memoryStream = null;
                try
                {
                    // ReadAllBytes closes the poster file before decoding starts, so only the
                    // MemoryStream needs closing in finally. That happens after the encoder has
                    // saved.
                    var imageBytes = File.ReadAllBytes(PosterFileName);
                    memoryStream = new MemoryStream(imageBytes);

                    BitmapDecoder bmpDec = BitmapDecoder.Create(
                      memoryStream, BitmapCreateOptions.None, BitmapCacheOption.None);

                    var bitmapFrame = bmpDec.Frames[0];
                    thumbNail = bitmapFrame.Thumbnail;
                    if (thumbNail == null)
                    {
                        var transBitmap = new TransformedBitmap();
                        transBitmap.BeginInit();
                        transBitmap.Source = bitmapFrame;
                        var h = bitmapFrame.PixelHeight;
                        var w = bitmapFrame.PixelWidth;
                        var newHeight = 150;
                        // Width keeps the aspect ratio using integer division. For example, a
                        // 1000×1500 frame gives 1000 × 150 / 1500 = 100, so both scale factors are
                        // 0.1.
                        int newWidth = bitmapFrame.PixelWidth * newHeight / bitmapFrame.PixelHeight;
                        double scaleX = (double)newWidth / (double)w;
                        double scaleY = (double)newHeight / (double)h;
                        var transformGroup = new TransformGroup();
                        transformGroup.Children.Add(new ScaleTransform(scaleX, scaleY));
                        transBitmap.Transform = transformGroup;
                        transBitmap.EndInit();
                        WriteableBitmap writeableBmp = new WriteableBitmap(transBitmap);
                        // Freezing makes the bitmap immutable, so it can be handed to the encoder
                        // and used from other threads.
                        writeableBmp.Freeze();
                        thumbNail = writeableBmp;
                    }

                    // The thumbnail is always encoded as JPEG, whatever format the poster has.
                    var encoder = new JpegBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(thumbNail));

                    // Write to temp-file
                    using (Stream outputFileStream = File.Create(PosterFileNameTemp))
                    {
                        // Save to temp-file
                        encoder.Save(outputFileStream);
                    }
                }
                catch (Exception)
                {
                    PosterFileNameTemp = null;
                }
                finally
                {
                    if( memoryStream != null)
                        memoryStream.Close();
                }

            }
        }

        /// <summary>
        /// Same path as the folder CacheXmlFile builds, but reading this property does not create
        /// the folder. SaveThumbNailImage creates it when needed.
        /// </summary>
        public static string CacheFolder
        {
            get
            {
                return StateNavigator.BaseDirectory + "VideoCache";
            }
        }

        /// <summary>
        /// Reading PosterFileName here runs the poster search. A thumbnail is written to
        /// CacheFolder only when that search finds a path.
        /// </summary>
        internal void MakeThumbnailImageIfPossible()
        {
            if (!String.IsNullOrEmpty(PosterFileName))
            {
                SaveThumbNailImage(CacheFolder);                
            }
        }
    }
}
