using System.IO;
using MultiMediaCenter;
using Xunit;

public class ProbeTests
{
    [Fact]
    public void Probe()
    {
        string dir = Path.GetTempPath() + "probe" + System.Guid.NewGuid();
        Directory.CreateDirectory(dir);
        var s = new Subtitle();
        s.Lines.Add(new SubtitleLine(1000, 2000, "<i>a</i>"));
        Assert.Equal("a", s.Lines[0].Text);
        Assert.Equal(1000, s.GetNext(500).From);
        Assert.EndsWith("\\", StateNavigator.BaseDirectory);
        File.WriteAllText(Path.Combine(dir, "a.en.srt"), "");
        File.WriteAllText(Path.Combine(dir, "a.qq.srt"), "");
        var langs = Subtitle.ListAvailableSubtitleLanguages(Path.Combine(dir, "a.avi"));
        Assert.Single(langs);
    }
}
