/*
 * Tests that scanning two source folders merges them into one tree. A subfolder found under both
 * sources becomes a single node holding the files of both, and files of other types are left out.
 * The same merge is checked for movies through MovieItem and for photos through
 * BaseItem<PhotoItem>.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MultiMediaCenter;
using Xunit;

public class LibraryTreeTests
{
    private static void MakeFiles(string folder, params string[] names)
    {
        foreach (string name in names)
        {
            string fileName = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            File.WriteAllText(fileName, name);
        }
    }

    [Fact]
    public void AScanOfTwoSourceFoldersGivesOneFolderTree()
    {
        string folder = TestSetup.MakeTempFolder();
        string first = Path.Combine(folder, "first");
        string second = Path.Combine(folder, "second");
        // Films/Old exists in both sources, and notes.txt is not a video type, so it must not
        // appear in the tree.
        MakeFiles(first, "top.avi", Path.Combine("Films", "part.avi"), Path.Combine("Films", "Old", "early.avi"), "notes.txt");
        MakeFiles(second, Path.Combine("Films", "Old", "late.mkv"), Path.Combine("Series", "pilot.avi"));
        // The second source folder is given as the folder picker gives a drive root, with its separator.
        MovieItem root = MovieItem.BuildTreeAndAddInfo(TestSetup.ScanMovies(first, second + Path.DirectorySeparatorChar), "Movies");

        Assert.Equal("Movies", root.Title);
        Assert.True(root.IsFolder);
        // The entries of the first source come before Series, which only the second source has.
        Assert.Equal(new[] { "Films", "top", "Series" }, root.Children.Select(c => c.Title));
        MovieItem films = root.Children[0];
        // The merged Films node keeps the first source's path, while Series keeps the second's.
        Assert.Equal(Path.Combine(first, "Films"), films.FolderName);
        Assert.Equal(new[] { "Old", "part" }, films.Children.Select(c => c.Title));
        MovieItem old = films.Children[0];
        Assert.True(old.IsFolder);
        Assert.Equal(Path.Combine(first, "Films", "Old"), old.FolderName);
        // "early" comes from the first source and "late" from the second, under one Old node.
        Assert.Equal(new[] { "early", "late" }, old.Children.Select(c => c.Title));
        Assert.Equal(Path.Combine(second, "Series"), root.Children[2].FolderName);
        // AsFileList counts folders as well as files below the root: five videos plus Films, Old
        // and Series make 8.
        Assert.Equal(8, root.AsFileList().Count);

        MakeFiles(first, Path.Combine("Trip", "Day1", "a.jpg"), Path.Combine("Trip", "b.jpg"));
        MakeFiles(second, Path.Combine("Trip", "Day1", "c.jpg"));
        var photos = BaseItem<PhotoItem>.GetFileList(new List<string> { ".jpg" }, new List<string> { first, second });
        PhotoItem photoRoot = BaseItem<PhotoItem>.BuildTree(photos, "Photos");
        PhotoItem trip = Assert.Single(photoRoot.Children);
        Assert.Equal(new[] { "b", "Day1" }, trip.Children.Select(c => c.Title));
        Assert.Equal(new[] { "a", "c" }, trip.Children[1].Children.Select(c => c.Title));
        // Three photos plus the Trip and Day1 folders make 5.
        Assert.Equal(5, photoRoot.AsFileList().Count);
    }
}
