/*
 * Turns IMDb-style plain-text list files in an IMDB folder under the base directory into sorted
 * "Title (Year)|value" lines. These lines are split into one file per first character, so a lookup
 * reads only the file for the title's first character. Each Read method skips text until a header
 * marker, then keeps only entries whose title passes the shared year and format filter. Search and
 * SearchExact load lazily: while _movies is null they call LoadOptimizedLists, which builds any
 * missing derived files and loads Movies.txt. SearchExact then fills a MovieItem field by field,
 * splitting multi-valued fields that were joined with "/".
 */
namespace MultiMediaCenter
  {
  using System.Linq;
  using System.Xml.Linq;
  using System.Collections.Specialized;
  using System.Collections.Generic;
  using System.Data;
  using System.IO;
  using System.Text;
  using System.Windows;
  using System.Windows.Forms;
  using System.Windows.Markup;
  using WPFMediaKit.DirectShow.Controls;

  //IMDB
  public class Imdb
  {
    /// <summary>
    /// Always ends with a backslash, so file names are appended to it directly.
    /// </summary>
    private string _imdbImportDirectory;
    /// <summary>
    /// Titles from Movies.txt. It stays null until LoadOptimizedLists finds that file, and while it
    /// is null Search and SearchExact retry loading on every call.
    /// </summary>
    private List<string> _movies;
    /// <summary>
    /// Years are compared with a strict greater-than, so 1970 titles and titles whose year cannot
    /// be parsed (reported as 0) are dropped by every reader.
    /// </summary>
    private const int ImdbFromYear = 1970;

    public Imdb()
    {
      _imdbImportDirectory = StateNavigator.BaseDirectory + @"IMDB\";
    }

    #region parse..

    /// <summary>
    /// Reads the four characters just before the first ')' as the year, returning 0 when there is
    /// no ')' or those characters are not a number. For "Alien (1979)" the ')' is at 11, so i is 12
    /// and Substring(7, 4) gives "1979". For "Alien (1979/I)" the same step yields "79/I", and the
    /// result is 0.
    /// </summary>
    private int GetYearFromTitleString(string title)
    {
      int i = title.IndexOf(')') + 1;
      if (i > 4)
      {
        string year = title.Substring(i - 5, 4);

        int y;
        if (int.TryParse(year, out y))
        {
          return y;
        }
      }
      return 0;
    }

    /// <summary>
    /// Shared filter for every list: it rejects lines containing (VG), lines starting with a double
    /// quote, and any year not above ImdbFromYear.
    /// </summary>
    private bool IsTitleOk(string title)
    {
      if (title.Contains("(VG)")) return false;
      if (title.StartsWith("\"")) return false;
      int y = GetYearFromTitleString(title);
      if (y > ImdbFromYear) return true;

      return false;
    }

    //        000013128 (1887)   The Horse in Motion (1887)                          
    private string GetTitleFromStartOfLine(string line)
    {
      // Cuts the line just after the "(year)" group; j + 6 covers the opening parenthesis, four
      // digits and closing parenthesis. For "Alien (1979)\t\t1979", j is 6 and the result is
      // "Alien (1979)". The first occurrence of the year group wins.
      int y = GetYearFromTitleString(line);
      if (y > ImdbFromYear)
      {
        int j = line.IndexOf("(" + y.ToString() + ")");
        return line.Substring(0, j + 6).Trim();
      }
      return string.Empty;
    }

    private void AddMovieIfCorrect(List<string> list, string line)
    {
      if (IsTitleOk(line))
      {
        list.Add(GetTitleFromStartOfLine(line));
      }
    }

    /// <summary>
    /// Expects distribution, votes, rating and title separated by runs of spaces or tabs, and
    /// stores "title|votes rating".
    /// </summary>
    private void AddRatingIfCorrect(List<string> list, string line)
    {
      if (line.Trim().Length > 6)
      {
        if (line.Contains("(") && line.Contains(")") && line.Contains("."))
        {
          int y = GetYearFromTitleString(line);
          if (y > ImdbFromYear)
          {
            string rx = line.Trim();
            rx = rx.Replace("\t", " ");

            while (rx.Contains("  ")) rx = rx.Replace("  ", " ");
            // After trimming, turning tabs into spaces and collapsing runs, "  0000000125  1234567
            // 8.3  Alien (1979)" becomes "0000000125 1234567 8.3 Alien (1979)". Cutting at the
            // first space then drops the distribution field.
            int j = rx.IndexOf(" ");
            if (j > 0)
            {
              rx = rx.Substring(j).Trim();
              // k is the rating's decimal point, 9 in "1234567 8.3 Alien (1979)". The title starts
              // at k + 3, past one decimal digit and a space. The stored value is the first k + 2
              // characters, "1234567 8.3", which GetRating later splits on the space.
              int k = rx.IndexOf(".");
              if (k > 2)
              {
                if (rx.Length > k + 3)
                {
                  string title = rx.Substring(k + 3);
                  if (IsTitleOk(title))
                  {
                    rx = rx.Substring(0, k + 2);
                    // Anything after the "(year)" group is cut off, so keys match the titles from
                    // the other lists.
                    int yearIndex = title.IndexOf("(" + y.ToString() + ")");
                    if (yearIndex > 0)
                    {
                      title = title.Substring(0, yearIndex + 6);
                      list.Add(title + "|" + rx);
                    }
                  }
                }
              }
            }
          }
        }
      }
    }


    /*          ----------
GENRES LIST
==========

Name                                               Genre

----                                               -----
"!Next?" (1994)  
*/


    private void AddGenreIfCorrect(List<string> list, string line)
    {
      // Splits at the last space of the collapsed line, so "Alien (1979)\t\tHorror" becomes title
      // "Alien (1979)" and genre "Horror". The genre must be at least three characters long. Each
      // genre line adds its own entry; LoadRawDictionary joins them later.
      if (IsTitleOk(line))
      {
        int y = GetYearFromTitleString(line);
        if (y > ImdbFromYear)
        {
          string rx = line.Replace("\t", " ").Trim();
          while (rx.Contains("  ")) rx = rx.Replace("  ", " ");
          int j = rx.LastIndexOf(" ");
          if (j > 2)
          {
            if (rx.Length > j + 3)
            {
              string title = rx.Substring(0, j);
              rx = rx.Substring(j + 1);
              int yearIndex = title.IndexOf("(" + y.ToString() + ")");
              if (yearIndex > 0)
              {
                title = title.Substring(0, yearIndex + 6);
                list.Add(title + "|" + rx);
              }
            }
          }
        }
      }
    }

    #endregion

    /// <summary>
    /// Read all movies (before parsing)
    /// </summary>
    /// <param name="fileName"></param>
    /// <returns></returns>
    public List<string> ReadMovies(string fileName)
    {

      // The file must exist; unlike the other readers there is no File.Exists check, so a missing
      // file surfaces as the exception from File.ReadAllLines.
      var movies = new List<string>();
      bool afterHeader = false;

      // Every raw list is read as Latin-1. The derived files are written and read with the default
      // encoding instead.
      string[] lines = File.ReadAllLines(fileName, Encoding.Latin1);

      foreach (string line in lines)
      {
        if (afterHeader)
        {
          AddMovieIfCorrect(movies, line);
        }
        else if (!afterHeader)
        {
          // Every line up to and including the first one containing "MOVIES LIST" is skipped.
          if (line.Contains("MOVIES LIST"))
            afterHeader = true;
        }
      }
      return movies;
    }

    /// <summary>
    /// Read all ratings and returns them. (before parsing)
    /// </summary>
    /// <param name="fileName"></param>
    /// <returns></returns>
    public List<string> ReadRatings(string fileName)
    {

      var movies = new List<string>();
      bool afterHeader = false;
      // A missing file yields an empty list rather than an error, as in the genre, director, actor
      // and plot readers.
      if (File.Exists(fileName))
      {
        string[] lines = File.ReadAllLines(fileName, Encoding.Latin1);

        foreach (string line in lines)
        {
          if (afterHeader)
          {
            AddRatingIfCorrect(movies, line);
          }
          else if (!afterHeader)
          {
            // The first line containing "Title" anywhere ends the header.
            if (line.Contains("Title"))
              afterHeader = true;
          }
        }
      }
      return movies;
    }

    /// <summary>
    /// Read all genres and returns them. (before parsing)
    /// </summary>
    /// <param name="fileName"></param>
    /// <returns></returns>
    public List<string> ReadGenres(string fileName)
    {
      var movies = new List<string>();
      bool afterHeader = false;
      if (File.Exists(fileName))
      {
        string[] lines = File.ReadAllLines(fileName, Encoding.Latin1);

        foreach (string line in lines)
        {
          if (afterHeader)
          {
            AddGenreIfCorrect(movies, line);
          }
          else if (!afterHeader)
          {
            // Lines are parsed only after the first line containing "THE GENRES LIST".
            if (line.Contains("THE GENRES LIST"))
              afterHeader = true;
          }
        }
      }
      return movies;
    }

    /// <summary>
    /// Reads blocks separated by blank lines. A block's first line holds the director name, tabs
    /// and a first title; each later line holds one title credited to the same director. Output is
    /// one "title|director" entry per credit.
    /// </summary>
    public List<string> ReadDirectors(string fileName)
    {
      var directors = new List<string>();
      bool afterHeader = false;
      string title = string.Empty; string director = string.Empty;
      if (File.Exists(fileName))
      {
        string[] lines = File.ReadAllLines(fileName, Encoding.Latin1);

        foreach (string line in lines)
        {
          if (afterHeader)
          {
            if (line.Trim().Length > 0)
            {
              // An empty director means the block has not started or the previous line was blank,
              // so this line must open a new block.
              if (director.Length == 0)
              {
                string x = line.Trim();
                while (x.Contains("\t\t")) x = x.Replace("\t\t", "\t");
                string[] parts = x.Split('\t');
                // An opening line without a tab leaves director empty, so the next line is again
                // read as an opening line.
                if (parts.Length > 1)
                {
                  // The director is kept even when this first title is rejected, so the block's
                  // later titles are still credited.
                  director = parts[0];
                  title = parts[1];
                  if (IsTitleOk(title))
                  {
                    int y = GetYearFromTitleString(title);
                    if (y > ImdbFromYear)
                    {
                      if (!title.StartsWith("\""))
                      {
                        int yearIndex = title.IndexOf("(" + y.ToString() + ")");
                        if (yearIndex > 0)
                        {
                          title = title.Substring(0, yearIndex + 6);
                          directors.Add(title + "|" + director);
                        }
                      }
                    }
                  }
                }
              }
              else
              {
                title = line.Trim();
                if (IsTitleOk(title))
                {
                  int y = GetYearFromTitleString(title);
                  if (y > ImdbFromYear)
                  {
                    if (!title.StartsWith("\""))
                    {
                      int yearIndex = title.IndexOf("(" + y.ToString() + ")");
                      if (yearIndex > 0)
                      {
                        title = title.Substring(0, yearIndex + 6);
                        directors.Add(title + "|" + director);
                      }
                    }
                  }
                }
              }
            }
            else
            {
              // A blank line closes the block.
              director = string.Empty;
            }
          }
          else if (!afterHeader)
          {
            if (line.Contains("THE DIRECTORS LIST"))
              afterHeader = true;
          }
        }
      }
      return directors;
    }


    /// <summary>
    /// Same block format and output as ReadDirectors, but the file is read line by line through a
    /// StreamReader instead of being loaded whole. The header ends at the first line containing
    /// both "Name" and "Titles".
    /// </summary>
    public List<string> ReadActorsOrActresses(string fileName)
    {
      var directors = new List<string>();
      bool afterHeader = false;
      string title = string.Empty; string actor = string.Empty;
      if (File.Exists(fileName))
      {
        using StreamReader sr = new StreamReader(fileName, Encoding.Latin1);
        while (!sr.EndOfStream)
        {
          string line = sr.ReadLine();
          if (afterHeader)
          {
            if (line.Trim().Length > 0)
            {
              if (actor.Length == 0)
              {
                string x = line.Trim();
                while (x.Contains("\t\t")) x = x.Replace("\t\t", "\t");
                string[] parts = x.Split('\t');
                if (parts.Length > 1)
                {
                  actor = parts[0];
                  title = parts[1];
                  if (IsTitleOk(title))
                  {
                    int y = GetYearFromTitleString(title);
                    if (y > ImdbFromYear)
                    {
                      if (!title.StartsWith("\""))
                      {
                        int yearIndex = title.IndexOf("(" + y.ToString() + ")");
                        if (yearIndex > 0)
                        {
                          title = title.Substring(0, yearIndex + 6);
                          directors.Add(title + "|" + actor);
                        }
                      }
                    }
                  }
                }
              }
              else
              {
                title = line.Trim();
                if (IsTitleOk(title))
                {
                  int y = GetYearFromTitleString(title);
                  if (y > ImdbFromYear)
                  {
                    if (!title.StartsWith("\""))
                    {
                      int yearIndex = title.IndexOf("(" + y.ToString() + ")");
                      if (yearIndex > 0)
                      {
                        title = title.Substring(0, yearIndex + 6);
                        directors.Add(title + "|" + actor);
                      }
                    }
                  }
                }
              }
            }
            else
            {
              actor = string.Empty;
            }
          }
          else if (!afterHeader)
          {
            if (line.Contains("Name") && line.Contains("Titles"))
              afterHeader = true;
          }
        }
      }
      return directors;

    }

    /// <summary>
    /// Collects records made of an "MV:" title line, any number of "PL:" text lines joined with
    /// spaces, and a "BY:" or "---" line that closes the record. Lines of four characters or fewer
    /// are ignored. Text is taken from index 4, after the three-character key and one more
    /// character.
    /// </summary>
    public List<string> ReadPlots(string fileName)
    {
      var plots = new List<string>();

      StringBuilder plot = new StringBuilder();
      string movie=string.Empty;
      if (File.Exists(fileName))
      {
        string[] lines = File.ReadAllLines(fileName, Encoding.Latin1);

        foreach (string line in lines)
        {
          if (line.Length > 4)
          {
            string key = line.Substring(0, 3);
            if (key == "MV:")
            {
              movie = line.Substring(4).Trim();
            }
            else if (key == "PL:")
            {
              plot.Append(" " + line.Substring(4).Trim());
            }
            else if (key == "BY:" || key=="---")
            {
              // After a record is flushed, movie is empty. Any further PL lines before the next MV
              // line are collected, then dropped here because an empty title has year 0. So only
              // the first plot of a movie is kept.
              if (plot.Length > 0 && IsTitleOk(movie))
              {
                int y = GetYearFromTitleString(movie);
                if (y > ImdbFromYear)
                {
                  int yearIndex = movie.IndexOf("(" + y.ToString() + ")");
                  if (yearIndex > 0)
                  {
                    movie = movie.Substring(0, yearIndex + 6);
                    plots.Add(movie + "|" + plot.ToString().Trim());
                  }
                }
              }
              movie = string.Empty;
              // Resetting both here keeps text from one record out of the next.
              plot.Length = 0;
            }
          }
        }
      }
      return plots;
    }

    #region loading optimized..

    /// <summary>
    /// Movies.txt gets one title per line, with the final line break trimmed.
    /// </summary>
    private void OptimizeMovies()
    {
      var movies = ReadMovies(_imdbImportDirectory + @"movies.list");
      StringBuilder sb = new StringBuilder();
      foreach (var movie in movies)
      {
        sb.AppendLine(movie);
      }
      File.WriteAllText(_imdbImportDirectory + "Movies.txt", sb.ToString().Trim());
    }

    /// <summary>
    /// Sorts the titles, then groups consecutive ones by first character into fileNameNoExt_X.txt.
    /// Whenever the character changes, the buffer is flushed to the previous character's file. The
    /// initial "---" is never written because the buffer is still empty at the first change. Titles
    /// of four characters or fewer, or starting with a character outside validLetters, are skipped.
    /// </summary>
    private void SortAndSaveAsFilePerLetter(List<string> list, string fileNameNoExt)
    {
      // The default string ordering is culture-aware, so titles starting with a and A can
      // interleave. Because flushing appends, a character that reappears later still adds to the
      // same file.
      var sorted = from s in list.Cast<string>() orderby s select s;
      StringBuilder sb = new StringBuilder();
      string l = "---";
      string letter;
      string file = "";
      string validLetters = "-0123456789abcdefghijklmnopqrstuvwxyzæøåäöABCDEFGHIJKLMNOPQRSTUVWXYZÆØÅÄÖ";
      foreach (var title in sorted)
      {
        if (title.Length > 4)
        {
          letter = title.Substring(0, 1);
          if (validLetters.Contains(letter))
          {
            if (letter != l)
            {
              file = fileNameNoExt + "_" + l + ".txt";
              if (sb.Length > 0)
              {
                File.AppendAllText(file, sb.ToString());
                sb.Length = 0;
              }
              l = letter;
            }
            sb.AppendLine(title);
          }
        }
      }

      //write the last file..
      file = fileNameNoExt + "_" + l + ".txt";
      // The last group never sees a character change, so it is flushed here.
      if (sb.Length > 0)
      {
        File.AppendAllText(file, sb.ToString());
      }
    }

    private void OptimizeRatings()
    {
      SortAndSaveAsFilePerLetter(ReadRatings(_imdbImportDirectory + @"ratings.list"), _imdbImportDirectory + "Ratings");
    }

    private void OptimizeGenres()
    {
      SortAndSaveAsFilePerLetter(ReadGenres(_imdbImportDirectory + @"genres.list"), _imdbImportDirectory + "Genres");
    }

    private void OptimizeDirectors()
    {
      SortAndSaveAsFilePerLetter(ReadDirectors(_imdbImportDirectory + @"directors.list"), _imdbImportDirectory + "Directors");
    }

    private void OptimizeActors()
    {
      SortAndSaveAsFilePerLetter(ReadActorsOrActresses(_imdbImportDirectory + @"actors.list"), _imdbImportDirectory + "Actors");
    }
    private void OptimizeActresses()
    {
      SortAndSaveAsFilePerLetter(ReadActorsOrActresses(_imdbImportDirectory + @"actresses.list"), _imdbImportDirectory + "Actresses");
    }
    private void OptimizePlots()
    {
      SortAndSaveAsFilePerLetter(ReadPlots(_imdbImportDirectory + @"plot.list"), _imdbImportDirectory + "Plots");
    }

    /// <summary>
    /// Reads with the default encoding, matching how OptimizeMovies wrote Movies.txt.
    /// </summary>
    private List<string> LoadRawList(string fileName)
    {
      List<string> list = new List<string>();
      string[] lines = File.ReadAllLines(fileName);
      foreach (var line in lines)
      {
        list.Add(line);
      }
      return list;
    }

    /// <summary>
    /// Builds a dictionary from "key|value" lines; lines that do not split into exactly two parts
    /// are skipped. With appendIfExists, a repeated key gets "/" and the new value appended;
    /// otherwise the first value stays. StringDictionary keys are case-insensitive, so keys
    /// differing only in case merge.
    /// </summary>
    private StringDictionary LoadRawDictionary(string fileName,bool appendIfExists, string stopAfterTitle)
    {
      StringDictionary d = new StringDictionary();
      if (File.Exists(fileName))
      {
        bool passed = false;
        using StreamReader sr = new StreamReader(fileName);
        string line;
        string[] parts;
        string key; string value;
        while (!sr.EndOfStream)
        {
          line = sr.ReadLine();
          // Reading stops at the first line after a run of lines starting with stopAfterTitle,
          // relying on the sort to keep that title's entries together. If the title is absent, the
          // whole file is read.
          if (passed)
          {
            if (!line.StartsWith(stopAfterTitle))
            {
              return d;
            }
          }
          if (line.StartsWith(stopAfterTitle)) passed = true;
          parts = line.Split('|');
          if (parts.Length == 2)
          {
            key = parts[0];
            value = parts[1];
            if (d.ContainsKey(key))
            {
              if (appendIfExists)
              {
                d[key] = d[key] + "/" + value;
              }
            }
            else
            {
              d.Add(key, value);
            }
          }
        }

      }
      return d;
    }

    /// <summary>
    /// Builds each derived set only when none of its per-letter files exists and its source list is
    /// present, so per-letter files that already exist are kept as they are. Returns true only when
    /// Movies.txt exists; the callers check _movies instead.
    /// </summary>
    private bool LoadOptimizedLists()
    {
      if (!File.Exists(_imdbImportDirectory + "Movies.txt") && File.Exists(_imdbImportDirectory + @"movies.list"))
      {
        OptimizeMovies();
      }
      if (System.IO.Directory.GetFiles(_imdbImportDirectory, @"Ratings_?.txt").Length == 0 && File.Exists(_imdbImportDirectory + @"ratings.list"))
      {
        OptimizeRatings();
      }
      if (System.IO.Directory.GetFiles(_imdbImportDirectory, @"Genres_?.txt").Length == 0 && File.Exists(_imdbImportDirectory + @"genres.list"))
      {
        OptimizeGenres();
      }

      if (System.IO.Directory.GetFiles(_imdbImportDirectory, @"Directors_?.txt").Length == 0 && File.Exists(_imdbImportDirectory + @"directors.list"))
      {
        OptimizeDirectors();
      }
      if (System.IO.Directory.GetFiles(_imdbImportDirectory, @"Actors_?.txt").Length == 0 && File.Exists(_imdbImportDirectory + @"actors.list"))
      {
        OptimizeActors();
      }
      if (System.IO.Directory.GetFiles(_imdbImportDirectory, @"Actresses_?.txt").Length == 0 && File.Exists(_imdbImportDirectory + @"actresses.list"))
      {
        OptimizeActresses();
      }
      if (System.IO.Directory.GetFiles(_imdbImportDirectory, @"Plots_?.txt").Length == 0 && File.Exists(_imdbImportDirectory + @"plot.list"))
      {
        OptimizePlots();
      }

      if (File.Exists(_imdbImportDirectory + "Movies.txt"))
      {
        _movies = LoadRawList(_imdbImportDirectory + "Movies.txt");
        return true;
      }
      return false;
    }

    /// <summary>
    /// Each lookup opens the per-letter file for title[0] anew; nothing is cached between calls.
    /// Several genres come back joined with "/". Null means there is no file or no entry.
    /// </summary>
    private string GetGenres(string title)
    {
      if (title.Length > 0)
      {
        string letter = title[0].ToString();
        StringDictionary d = LoadRawDictionary(_imdbImportDirectory + "Genres_" + letter + ".txt", true, title);
        if (d.ContainsKey(title))
        {
          return d[title];
        }
      }
      return null;
    }

    /// <summary>
    /// Same lookup as GetGenres against the Directors files, with all credited directors joined
    /// with "/".
    /// </summary>
    private string GetDirectors(string title)
    {
      if (title.Length > 0)
      {
        string letter = title[0].ToString();
        StringDictionary d = LoadRawDictionary(_imdbImportDirectory + "Directors_" + letter + ".txt", true, title);
        if (d.ContainsKey(title))
        {
          return d[title];
        }
      }
      return null;
    }

    /// <summary>
    /// Same lookup against the Actors files, with all credited names joined with "/".
    /// </summary>
    private string GetActors(string title)
    {
      if (title.Length > 0)
      {
        string letter = title[0].ToString();
        StringDictionary d = LoadRawDictionary(_imdbImportDirectory + "Actors_" + letter + ".txt", true, title);
        if (d.ContainsKey(title))
        {
          return d[title];
        }
      }
      return null;
    }

    /// <summary>
    /// Same lookup against the Actresses files, with all credited names joined with "/".
    /// </summary>
    private string GetActresses(string title)
    {
      if (title.Length > 0)
      {
        string letter = title[0].ToString();
        StringDictionary d = LoadRawDictionary(_imdbImportDirectory + "Actresses_" + letter + ".txt", true, title);
        if (d.ContainsKey(title))
        {
          return d[title];
        }
      }
      return null;
    }

    /// <summary>
    /// Only the first rating per title is kept. The stored "1234567 8.3" splits into two parts and
    /// formats as "8.3 (1234567 votes)"; a value of any other shape is returned unchanged.
    /// </summary>
    private string GetRating(string title)
    {
      if (title.Length > 0)
      {
        string letter = title[0].ToString();
        StringDictionary d = LoadRawDictionary(_imdbImportDirectory + "Ratings_" + letter + ".txt", false, title);
        if (d.ContainsKey(title))
        {
          string rating = d[title];
          string[] parts = rating.Split(' ');
          if (parts.Length == 2)
          {
            return string.Format("{1} ({0} votes)", parts);
          }
          else
            return rating;
        }
      }
      return null;
    }

    /// <summary>
    /// Only the first plot entry per title is kept, and it is returned unchanged.
    /// </summary>
    private string GetPlot(string title)
    {
      if (title.Length > 0)
      {
        string letter = title[0].ToString();
        StringDictionary d = LoadRawDictionary(_imdbImportDirectory + "Plots_" + letter + ".txt", false, title);
        if (d.ContainsKey(title))
        {
          return d[title];
        }
      }
      return null;
    }

    #endregion

    /// <summary>
    /// Either the derived Movies.txt or the raw movies.list is enough, since LoadOptimizedLists can
    /// build the former from the latter.
    /// </summary>
    public static bool IsImdbAvailable()
    {
      if (File.Exists(StateNavigator.BaseDirectory + @"IMDB\Movies.txt") ||
        File.Exists(StateNavigator.BaseDirectory + @"IMDB\movies.list"))
        return true;
      return false;
    }

    /// <summary>
    /// Expects the "Title (Year)" form found in Movies.txt, which is also the key in every derived
    /// file. Returns null when Movies.txt cannot be loaded or when too few characters follow the
    /// last space.
    /// </summary>
    public MovieItem SearchExact(string titleWithYear)
    {
      if (_movies == null)
      {
        LoadOptimizedLists();
      }

      if (_movies == null)
      {
        return null;
      }

      MovieItem m = new MovieItem();
      int lastSpace = titleWithYear.LastIndexOf(" ");
      // For "Blade Runner (1982)", lastSpace is 12. Title becomes "Blade Runner", and Year is
      // Substring(14, 4), "1982", skipping the space and the parenthesis.
      if (titleWithYear.Length > lastSpace + 5)
      {
        m.Title = titleWithYear.Substring(0, lastSpace).Trim();
        m.Year = titleWithYear.Substring(lastSpace + 2, 4);
        // The full titleWithYear, not the shortened Title, is the lookup key, and each lookup
        // reads a separate file.
        m.Genre = GetGenres(titleWithYear);
        m.ImdbRating = GetRating(titleWithYear);
        string directorsCombined = GetDirectors(titleWithYear);
        if (!string.IsNullOrEmpty(directorsCombined))
        {
          foreach (var director in directorsCombined.Split('/'))
          {
            m.Directors.Add(director);
          }
        }

        string actors = GetActors(titleWithYear);
        if (!string.IsNullOrEmpty(actors))
        {
          foreach (var actor in actors.Split('/'))
          {
            m.Actors.Add(actor);
          }
        }
        string actresses = GetActresses(titleWithYear);
        if (!string.IsNullOrEmpty(actresses))
        {
          foreach (var actress in actresses.Split('/'))
          {
            m.Actresses.Add(actress);
          }
        }
        m.Plot = GetPlot(titleWithYear);
        return m;
      }
      return null;
    }

    /// <summary>
    /// Returns the matching Movies.txt entries in sorted order, or null when Movies.txt cannot be
    /// loaded.
    /// </summary>
    public List<string> Search(string title)
    {
      if (_movies == null)
      {
        LoadOptimizedLists();
      }

      if (_movies == null)
      {
        return null;
      }
      List<string> list = new List<string>();
      // Matching is a case-insensitive substring test. A leading "the " and then a leading "a "
      // are removed from the query, so "The Thing" matches any title containing "thing".
      title = title.ToLower();
      if (title.StartsWith("the "))
      {
        title = title.Remove(0, 4);
      }
      if (title.StartsWith("a "))
      {
        title = title.Remove(0, 2);
      }
      var sorted = from s in _movies where s.ToLower().Contains(title) orderby s select s;

      int lastSpace;
      foreach (string s in sorted)
      {
        lastSpace = s.LastIndexOf(" ");
        // Keeps only entries with at least five characters after their last space, as a "(YYYY)"
        // group has.
        if (s.Length > lastSpace + 5)
        {
          list.Add(s);
        }
      }
      return list;
    }

  }
}
