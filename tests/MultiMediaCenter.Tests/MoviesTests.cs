/*
 * Tests check how scanned movies merge their side files, how imported IMDB list files are
 * searched, and how playlists are written for each external player. The scan tests write videos
 * and info files into a fresh temp folder and run the program's own scan over it through
 * TestSetup.ScanMovies. The IMDB test writes raw list files into the program's IMDB folder and
 * searches them through an Imdb instance.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MultiMediaCenter;
using Xunit;

public class MoviesTests
{
    [Fact]
    public void ARescanKeepsTheEditedMovIdOverTheNfo()
    {
        string folder = TestSetup.MakeTempFolder();
        // The video has both an .nfo and a .movid beside it, and they disagree on rating and
        // genre.
        File.WriteAllText(Path.Combine(folder, "fargo.avi"), "video");
        File.WriteAllLines(Path.Combine(folder, "fargo.nfo"), new[] { "Genre: Crime", "Theater Date: 1996", "Rating: 5.0/10" });
        File.WriteAllText(Path.Combine(folder, "fargo.movid"), "<movie_info><title>Fargo</title><rating>8.1</rating><genres><genre>Thriller</genre></genres></movie_info>");
        MovieItem movie = Assert.Single(TestSetup.ScanMovies(folder));

        // Title, rating and genre come from the .movid; the year comes from the .nfo, because the
        // .movid gives none.
        Assert.Equal("Fargo", movie.Title);
        Assert.Equal("8.1", movie.ImdbRating);
        Assert.Equal("1996", movie.Year);
        Assert.Equal("Thriller", movie.Genre);
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // In de-DE the decimal separator is a comma, so getting 8.1 shows the rating parses the
        // same under any current culture.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            Assert.Equal(8.1, movie.GetRatingAsDouble());
        }
        finally
        {
            // Restored in finally so the changed culture cannot reach the other tests.
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
        // The cache gives back an empty poster name; a poster put beside the movie later is found.
        movie.PosterFileName = "";
        File.WriteAllText(Path.Combine(folder, "fargo.jpg"), "poster");
        // The setter was given an empty name, yet reading it returns the new .jpg, so the poster
        // is looked up when the property is read.
        Assert.Equal(Path.Combine(folder, "fargo.jpg"), movie.PosterFileName);
    }

    [Fact]
    public void AFolderOfPartsIsOneMovieWithTheFoldersInfo()
    {
        string folder = TestSetup.MakeTempFolder();
        string heat = Path.Combine(folder, "Heat");
        string mixed = Path.Combine(folder, "Mixed");
        Directory.CreateDirectory(heat);
        Directory.CreateDirectory(mixed);
        // Heat holds two cd parts of one film; Mixed holds two unrelated videos and no info files.
        foreach (string part in new[] { Path.Combine(heat, "heat cd1.avi"), Path.Combine(heat, "heat cd2.avi"), Path.Combine(mixed, "alpha.avi"), Path.Combine(mixed, "omega story.avi") })
            File.WriteAllText(part, "video");
        // Written as "Theatre Date", not "Theater Date" as in the first test, and the year is
        // still read.
        File.WriteAllLines(Path.Combine(heat, "heat.nfo"), new[] { "Genre: Crime", "Theatre Date: 1995", "Rating: 6.0/10" });
        File.WriteAllText(Path.Combine(heat, "heat.movid"), "<movie_info><rating>8.3</rating></movie_info>");
        MovieItem root = MovieItem.BuildTreeAndAddInfo(TestSetup.ScanMovies(folder), "Movies");

        // Heat is expected as the first child.
        MovieItem movie = root.Children[0];
        Assert.True(movie.IsFolderMovie);
        // The rating comes from the folder's .movid; the year and genre come from its .nfo.
        Assert.Equal("8.3", movie.ImdbRating);
        Assert.Equal("1995", movie.Year);
        Assert.Equal("Crime", movie.Genre);
        Assert.False(root.Children[1].IsFolderMovie);
        Assert.Null(root.Children[1].ImdbRating);
    }

    [Fact]
    public void ImportedImdbListsAreSearched()
    {
        string imdb = StateNavigator.BaseDirectory + @"IMDB\";
        Directory.CreateDirectory(imdb);
        // Removes these files if an earlier run left them, so the test starts from only the three
        // .list files written next.
        foreach (string derived in new[] { "Movies.txt", "Ratings_1.txt", "Ratings_F.txt", "Ratings_L.txt", "Genres_F.txt" })
            File.Delete(imdb + derived);
        // Each list starts with header lines, and titles are separated from their values by tabs.
        File.WriteAllLines(imdb + "movies.list", new[] { "MOVIES LIST", "===========", "1984 (1984)\t\t\t1984", "Fargo (1996)\t\t\t1996", "Love+Hate (2005)\t\t\t2005", "Metropolis (1927)\t\t\t1927" });
        File.WriteAllLines(imdb + "ratings.list", new[] { "New  Distribution  Votes  Rank  Title", "      0000001222  120000   7.1  1984 (1984)", "      0000000125  500000   8.1  Fargo (1996)", "      0000000125  1000   6.0  Love+Hate (2005)" });
        File.WriteAllLines(imdb + "genres.list", new[] { "THE GENRES LIST", "===============", "Fargo (1996)\t\t\t\tCrime", "Fargo (1996)\t\t\t\tThriller" });

        var search = new Imdb();
        Assert.Equal(new[] { "1984 (1984)" }, search.Search("1984"));
        // A leading "the" in the query still finds Fargo.
        Assert.Equal(new[] { "Fargo (1996)" }, search.Search("the fargo"));
        // Metropolis is in movies.list but in neither ratings.list nor genres.list, and the search
        // returns nothing for it.
        Assert.Empty(search.Search("metropolis"));

        MovieItem movie = search.SearchExact("Fargo (1996)");
        Assert.Equal("Fargo", movie.Title);
        Assert.Equal("1996", movie.Year);
        // The rating reads as rank plus the vote count, for example "8.1 (500000 votes)".
        Assert.Equal("8.1 (500000 votes)", movie.ImdbRating);
        // Each genre line for a title is joined with a slash.
        Assert.Equal("Crime/Thriller", movie.Genre);
        Assert.Equal("7.1 (120000 votes)", search.SearchExact("1984 (1984)").ImdbRating);
        Assert.Equal("6.0 (1000 votes)", search.SearchExact("Love+Hate (2005)").ImdbRating);
    }

    [Fact]
    public void AnExternalPlayerGetsAPlaylistInItsFormat()
    {
        // The ampersand in the third path checks escaping in the XML formats.
        var files = new List<string> { @"C:\a.avi", @"C:\b.avi", @"C:\Tom & Jerry.avi" };
        var expected = new[]
        {
            new { Player = ExternalVideoPlayer.VlcPlayer, Extension = ".xspf", Text = "<track><location>C:\\a.avi</location></track>" },
            new { Player = ExternalVideoPlayer.MediaPlayerClassic, Extension = ".m3u", Text = "#Two parts\r\nC:\\a.avi\r\nC:\\b.avi\r\n" },
            new { Player = ExternalVideoPlayer.WindowsMediaPlayer, Extension = ".wpl", Text = "<media src=\"C:\\b.avi\"/>" }
        };
        foreach (var format in expected)
        {
            string fileName = ExternalVideoPlayersUtility.MakePlaylist("Two parts", files, format.Player);

            Assert.EndsWith(format.Extension, fileName);
            string text = File.ReadAllText(fileName);
            Assert.Contains(format.Text, text);
            Assert.Contains("Two parts", text);
            // The .m3u is plain text, so only the XML playlists are parsed.
            if (format.Player != ExternalVideoPlayer.MediaPlayerClassic)
            {
                var playlist = System.Xml.Linq.XDocument.Load(fileName);
                // XDocument.Load throws on a bare "&", so loading the file and finding the decoded
                // path in its text or attributes shows the name was escaped.
                Assert.Contains(@"C:\Tom & Jerry.avi", playlist.Root.Value + string.Concat(playlist.Descendants().SelectMany(e => e.Attributes()).Select(a => a.Value)));
            }
        }
    }
}
