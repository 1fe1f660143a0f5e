/*
 * Tests how Configuration and NfoLoader behave against the shipped Config.xml. The tests cover its
 * default values, an NFO read through the conversion table, a save and reload, and a malformed
 * file. Tests that write Config.xml copy the shipped file back in a finally block, so the tests
 * that follow still read the defaults.
 */
using System;
using System.IO;
using MultiMediaCenter;
using Xunit;

public class ConfigurationTests
{
    [Fact]
    public void TheShippedSettingsHoldTheDefaultsAndTheNfoTable()
    {
        Configuration configuration = Configuration.GetConfiguration();

        Assert.Equal(new[] { ".avi", ".mkv", ".mpg", ".mp4", ".wmv", ".xvid" }, configuration.Video.FileTypes);
        Assert.Equal(new[] { ".mp3", ".wma" }, configuration.Music.FileTypes);
        Assert.Equal(new[] { ".jpg" }, configuration.Photos.FileTypes);
        Assert.Equal("None", configuration.MainMenu.ExitAction);
        Assert.Equal("Random", configuration.Skin);
        Assert.Equal(10, configuration.ScreensaverWaitMinutes);
        Assert.True(configuration.Video.IsSubtitlesActive);
        Assert.Null(configuration.Video.VideoPlayer);
        // Only the table's length is checked here, not what it holds.
        Assert.Equal(223, configuration.NfoViewer.ConversionString.Length);
    }

    [Fact]
    public void AnNfoFileIsReadThroughTheTable()
    {
        string nfo = Path.Combine(TestSetup.MakeTempFolder(), "movie.nfo");
        // These three high bytes go through the conversion table and must come back as the three
        // characters at the end of the expected string.
        byte[] box = { 0xC9, 0xCD, 0xBB };
        using (var stream = File.Create(nfo))
        {
            byte[] text = System.Text.Encoding.ASCII.GetBytes("Title: Fargo\r\n\tDrama\n\nBox ");
            stream.Write(text, 0, text.Length);
            stream.Write(box, 0, box.Length);
        }

        // Both "\r\n" and a lone "\n" become Environment.NewLine, and the tab becomes four spaces.
        string expected = "Title: Fargo" + Environment.NewLine + "    Drama" + Environment.NewLine + Environment.NewLine + "Box \u2554\u2550\u2557";
        Assert.Equal(expected, NfoLoader.LoadNfoFile(nfo));
    }

    [Fact]
    public void SavedSettingsAreReadBack()
    {
        Configuration configuration = Configuration.GetConfiguration();
        configuration.Video.SourceFolders.Add(@"D:\Movies");
        configuration.Video.VideoPlayer = ExternalVideoPlayer.VlcPlayer;
        configuration.MainMenu.ExitAction = "Standby";
        try
        {
            configuration.Save();
            Configuration loaded = Configuration.GetConfiguration();

            Assert.Equal(new[] { @"D:\Movies" }, loaded.Video.SourceFolders);
            Assert.Equal(ExternalVideoPlayer.VlcPlayer, loaded.Video.VideoPlayer);
            Assert.Equal("Standby", loaded.MainMenu.ExitAction);
            // The conversion table must come through a save unchanged.
            Assert.Equal(configuration.NfoViewer.ConversionString, loaded.NfoViewer.ConversionString);
        }
        finally
        {
            // Restores the shipped file so that the changed folders, player and exit action do not
            // leak into other tests.
            TestSetup.CopyShippedConfiguration();
        }
    }

    [Fact]
    public void AMalformedSettingsFileGivesTheDefaultsAndIsLeftFree()
    {
        // The truncated XML makes loading fail, and GetConfiguration must then fall back to the
        // defaults checked below.
        string file = StateNavigator.BaseDirectory + "Config.xml";
        try
        {
            File.WriteAllText(file, "<Configuration><Skin>");
            Configuration configuration = Configuration.GetConfiguration();

            Assert.Equal(new[] { ".jpg" }, configuration.Photos.FileTypes);
            // Opening with FileShare.None throws if the failed load still holds the file open.
            File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }
        finally
        {
            TestSetup.CopyShippedConfiguration();
        }
    }
}
