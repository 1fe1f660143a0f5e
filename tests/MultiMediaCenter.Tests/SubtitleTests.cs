/*
 * Tests check how subtitle files beside a video are found and how the subtitle cursor walks its
 * timed lines.
 */
using System;
using System.IO;
using System.Linq;
using MultiMediaCenter;
using Xunit;

public class SubtitleTests
{
    [Fact]
    public void SubtitleFilesBesideTheVideoGiveTheDefaultAndTheLanguages()
    {
        string folder = TestSetup.MakeTempFolder();
        string movie = Path.Combine(folder, "movie.avi");
        // These cover a plain name, two language codes, an unknown code, a full language name, and
        // another video's file.
        foreach (string name in new[] { "movie.srt", "movie.en.srt", "movie.da.srt", "movie.qq.srt", "movie.english.srt", "other.en.srt" })
            File.WriteAllText(Path.Combine(folder, name), string.Empty);

        Assert.Equal(Path.Combine(folder, "movie.srt"), Subtitle.GetDefaultSubtitle(movie));
        // Only "da" and "en" are listed. The order is sorted here because the result's own order
        // is not asserted.
        Assert.Equal(new[] { "da", "en" }, Subtitle.ListAvailableSubtitleLanguages(movie).Select(c => c.TwoLetterISOLanguageName).OrderBy(c => c));

        string single = Path.Combine(folder, "single.avi");
        Assert.Null(Subtitle.GetDefaultSubtitle(single));
        Assert.Empty(Subtitle.ListAvailableSubtitleLanguages(single));
    }

    [Fact]
    public void TheCursorFindsTheLineForATimeAndWalksOn()
    {
        var subtitle = new Subtitle();
        subtitle.Lines.Add(new SubtitleLine(1000, 2000, "<i>Hello</i>" + Environment.NewLine + "<b>world</b>"));
        subtitle.Lines.Add(new SubtitleLine(3000, 4000, "Bye"));

        Assert.Equal("Hello" + Environment.NewLine + "world", subtitle.Lines[0].Text);
        // A time before every line gives the first line.
        Assert.Same(subtitle.Lines[0], subtitle.GetNext(500));
        Assert.Same(subtitle.Lines[0], subtitle.GetNext(1500));
        // A time in the gap between lines gives the next line.
        Assert.Same(subtitle.Lines[1], subtitle.GetNext(2500));
        Assert.Null(subtitle.GetNext(4500));
        // The cursor stays at the end once it has passed the last line.
        Assert.Null(subtitle.GetNext());

        // GetFirst moves the cursor back to the start, and later GetNext calls without a time walk
        // on from there.
        Assert.Same(subtitle.Lines[0], subtitle.GetFirst());
        Assert.Same(subtitle.Lines[1], subtitle.GetNext());
        Assert.Null(subtitle.GetNext());
    }
}
