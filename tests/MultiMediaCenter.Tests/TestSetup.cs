using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using MultiMediaCenter;
using Xunit;

// The tests share the program's settings and its folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class TestSetup
{
    /// <summary>
    /// Puts the shipped Config.xml where StateNavigator.BaseDirectory looks for it, before any
    /// test loads the settings.
    /// </summary>
    [ModuleInitializer]
    internal static void CopyShippedConfiguration()
    {
        string target = StateNavigator.BaseDirectory + "Config.xml";
        if (target != Path.Combine(AppContext.BaseDirectory, "Config.xml"))
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Config.xml"), target, true);
    }

    /// <summary>
    /// A new empty folder under the system's temp folder.
    /// </summary>
    internal static string MakeTempFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "mmc-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// The Movies scan of the given source folders, through the program's own settings.
    /// </summary>
    internal static List<MovieItem> ScanMovies(params string[] sourceFolders)
    {
        List<string> configured = StateNavigator.Configuration.Video.SourceFolders;
        configured.AddRange(sourceFolders);
        try
        {
            return MovieItem.GetMovieFileList();
        }
        finally
        {
            configured.Clear();
        }
    }
}
