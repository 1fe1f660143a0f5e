/*
 * Finds installed external video players and launches them on a file, a playlist or the DVD drive.
 * Each private path property probes fixed Program Files locations and then registry keys. It
 * returns an empty string when no executable exists. GetExternalVideoPlayerPath maps the enum to
 * those probes, and IsExternalVideoPlayerInstalled and Start build on it. MakePlaylist writes a
 * temporary playlist in the format the chosen player reads, and its returned path can be handed to
 * Start. Paths are probed again on every call and nothing is cached.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Collections.Generic;
using Microsoft.Win32;

namespace MultiMediaCenter
{
    public static class ExternalVideoPlayersUtility
    {
        public static class Names
        {
            public const string MediaPlayerClassic = "Media Player Classic";
            public const string PowerDvd = "Power DVD";
            public const string VlcPlayer = "VLC media player";
            public const string WindowsMediaPlayer = "Windows Media Player";
            public const string ZoomPlayer = "Zoom Player";
        }

        public static bool IsExternalVideoPlayerInstalled(ExternalVideoPlayer player)
        {
            // An empty path from any probe counts as not installed.
            return !string.IsNullOrEmpty(GetExternalVideoPlayerPath(player));
        }

        public static void Start(ExternalVideoPlayer player, string videoFileName)
        {
            // The argument templates are rebuilt on each call. {0} is the video path wrapped in
            // quotes, so a path with spaces stays one argument. For example, VLC with C:\a b.mkv
            // gets "C:\a b.mkv" -f --no-snapshot-preview.
            Dictionary<ExternalVideoPlayer, string> playerArguments = new Dictionary<ExternalVideoPlayer, string>();
            playerArguments.Add(ExternalVideoPlayer.MediaPlayerClassic, @"""{0}"" /fullscreen /close");
            playerArguments.Add(ExternalVideoPlayer.PowerDvd, @"""{0}""");
            playerArguments.Add(ExternalVideoPlayer.VlcPlayer, @"""{0}"" -f --no-snapshot-preview");
            playerArguments.Add(ExternalVideoPlayer.ZoomPlayer, @"""{0}"" /f /q");
            playerArguments.Add(ExternalVideoPlayer.WindowsMediaPlayer, @"""{0}"" /play /fullscreen");
            // This does not check that the player exists. With an empty path Process.Start throws,
            // so callers check IsExternalVideoPlayerInstalled first.
            StartPlayer(GetExternalVideoPlayerPath(player), string.Format(playerArguments[player], videoFileName));
        }

        static private void StartPlayer(string playerExeFile, string arguments)
        {
            Process process = new Process() { StartInfo = { FileName = playerExeFile, Arguments = arguments } };
            process.Start();
        }

        static private string GetExternalVideoPlayerPath(ExternalVideoPlayer player)
        {
            switch (player)
            {
                case ExternalVideoPlayer.MediaPlayerClassic:
                    return MediaPlayerClassicPath;
                case ExternalVideoPlayer.PowerDvd:
                    return PowerDvdPath;
                case ExternalVideoPlayer.VlcPlayer:
                    return VLCPlayerPath;
                case ExternalVideoPlayer.WindowsMediaPlayer:
                    return WindowsMediaPlayerPath;
                case ExternalVideoPlayer.ZoomPlayer:
                    return ZoomPlayerPath;
            }
            // Enum values not listed above fall through to an empty string, which callers read as
            // not installed.
            return string.Empty;
        }



        static private string GetProgramFilesPath()
        {
            // For a 32-bit process on 64-bit Windows this folder is the x86 Program Files.
            string path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            if (Directory.Exists(path))
            {
                return path;
            }
            // Used only when the special folder does not exist.
            return @"C:\Program Files";

        }



        static private string VLCPlayerPath
        {
            get
            {
                string path1 = GetProgramFilesPath() + @"\VideoLAN\VLC\vlc.exe";
                if (File.Exists(path1))
                    return path1;

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\VideoLAN\VLC"))
                {
                    // The key's default (unnamed) value is read as the full path to vlc.exe.
                    if (key != null && key.GetValue("") != null)
                    {
                        path1 = key.GetValue("").ToString();
                        if (File.Exists(path1))
                            return path1;
                    }
                }
                return string.Empty;
            }
        }

        static private string ZoomPlayerPath
        {
            get
            {
                string path1 = GetProgramFilesPath() + @"\Zoom Player\zplayer.exe";
                if (File.Exists(path1))
                    return path1;

                // The shell open command holds a quoted executable path followed by arguments, not
                // a bare path.
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"Applications\zplayer.exe\shell\open\command"))
                {
                    if (key != null && key.GetValue("") != null)
                    {
                        path1 = key.GetValue("").ToString();
                        if (path1.Contains(".exe") && path1.Contains("\""))
                        {
                            // This cuts from just after the first quote to the end of the last
                            // ".exe". For example, "C:\Zoom\zplayer.exe" "%1" gives start 1 and
                            // keeps C:\Zoom\zplayer.exe. The end > start test rejects values where
                            // the quote comes after the ".exe".
                            int start = path1.IndexOf("\"") + 1;
                            int end = path1.LastIndexOf(".exe") + 4;
                            if (end > start)
                            {
                                path1 = path1.Substring(start, end - start);
                                if (File.Exists(path1))
                                    return path1;
                            }
                        }
                    }
                }

                return string.Empty;
            }
        }

        static private string MediaPlayerClassicPath
        {
            get
            {
                // Two folder layouts are tried before the registry ExePath value.
                string path1 = GetProgramFilesPath() + @"\Media Player Classic\mplayerc.exe";
                if (File.Exists(path1))
                    return path1;

                path1 = GetProgramFilesPath() + @"\Gabest\Media Player Classic\mplayerc.exe";
                if (File.Exists(path1))
                    return path1;

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Gabest\Media Player Classic"))
                {
                    if (key != null && key.GetValue("ExePath") != null)
                    {
                        path1 = key.GetValue("ExePath").ToString();
                        if (File.Exists(path1))
                            return path1;
                    }
                }

                return string.Empty;
            }
        }



        static private string PowerDvdPath
        {
            get
            {
                //My best idea for a default
                string path1 = GetProgramFilesPath() + @"\CyberLink\PowerDVD\PowerDVD.exe";

                // The registry keys are tried in order: PowerDVD, then PowerDVD8, then PowerDVD9.
                // The first file that exists wins.
                if (File.Exists(path1))
                    return path1;

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Cyberlink\PowerDVD"))
                {
                    if (key != null && key.GetValue("InstallDir") != null)
                    {
                        // This key stores the folder under InstallDir, and the executable is
                        // PowerDVD.exe.
                        path1 = key.GetValue("InstallDir").ToString() + @"\PowerDVD.exe";
                        if (File.Exists(path1))
                            return path1;
                    }
                }

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Cyberlink\PowerDVD8"))
                {
                    if (key != null && key.GetValue("InstallPath") != null)
                    {
                        // The later keys store the folder under InstallPath, and their executable
                        // names carry the version number.
                        path1 = key.GetValue("InstallPath").ToString() + @"\PowerDVD8.exe";
                        if (File.Exists(path1))
                            return path1;
                    }
                }

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Cyberlink\PowerDVD9"))
                {
                    if (key != null && key.GetValue("InstallPath") != null)
                    {
                        path1 = key.GetValue("InstallPath").ToString() + @"\PowerDVD9.exe";
                        if (File.Exists(path1))
                            return path1;
                    }
                }

                return string.Empty;
            }
        }



        static private string WindowsMediaPlayerPath
        {
            get
            {
                // The literal path is checked before the Program Files special folder. The two
                // differ when a 32-bit process runs on 64-bit Windows.
                string path1 = @"C:\Program Files\Windows Media Player\wmplayer.exe";
                if (File.Exists(path1))
                    return path1;

                //64 bit
                path1 = GetProgramFilesPath() + @"\Windows Media Player\wmplayer.exe";
                if (File.Exists(path1))
                    return path1;

                return string.Empty;
            }
        }

        /// <summary>
        /// Unlike Start, each DVD launcher does nothing when its player is not found. Each passes
        /// that player's own switches for opening the disc drive full screen.
        /// </summary>
        static public void StartDvdInWindowsMediaPlayer()
        {
            string path = WindowsMediaPlayerPath;
            if (!string.IsNullOrEmpty(path))
            {
                Process process = new Process() { StartInfo = { FileName = path, Arguments = "/device:DVD /fullscreen" } };
                process.Start();
            }
        }

        static public void StartDvdInPowerDvd()
        {
            string path = PowerDvdPath;
            if (!string.IsNullOrEmpty(path))
            {
                Process process = new Process() { StartInfo = { FileName = path, Arguments = "/fullscreen" } };
                process.Start();
            }
        }

        static public void StartDvdInZoomPlayer()
        {
            string path = ZoomPlayerPath;
            if (!string.IsNullOrEmpty(path))
            {
                Process process = new Process() { StartInfo = { FileName = path, Arguments = @"/DVD /Q /F /PLAY" } };
                process.Start();
            }
        }


        /// <summary>
        /// This is a string.Format template: {0} receives the joined entries and {1} the title.
        /// None of the playlist templates contain other braces, which string.Format would reject.
        /// </summary>
        private const string XspfBody = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
             "<playlist version=\"1\" xmlns=\"http://xspf.org/ns/0/\">\r\n" +
             "   <title>{1}</title>\r\n" +
             "<trackList>\r\n" +
                                    "        {0}\r\n" +
                                "    </trackList>\r\n" +
                               " </playlist>";
        private const string XspfEntry = "<track><location>{0}</location></track>\r\n";

        private const string WplBody = "<?wpl version=\"1.0\"?>\r\n" +
                              "<smil>\r\n" +
                              "    <head>\r\n" +
                              "        <title>{1}</title>\r\n" +
                              "    </head>\r\n" +
                                    "    <body>\r\n" +
                                    "        <seq>\r\n" +
                                    "            {0}\r\n" +
                                    "        </seq>\r\n" +
                                    "    </body>\r\n" +
                                "</smil>";

        private const string WplEntry = "<media src=\"{0}\"/>\r\n";

        /// <summary>
        /// For M3U, the title goes on a leading comment line starting with #, followed by one path
        /// per line.
        /// </summary>
        private const string M3uBody = "#{1}\r\n" +
                            "{0}";

        private const string M3uEntry = "{0}\r\n";

        /// <summary>
        /// The format follows the player: VLC gets XSPF, Media Player Classic gets M3U, and every
        /// other player gets WPL. A new GUID names each file, so every call creates a separate file
        /// in the temp folder.
        /// </summary>
        internal static string MakePlaylist(string title, List<string> fileNames, ExternalVideoPlayer externalVideoPlayer)
        {
            string body = WplBody;
            string entry = WplEntry;
            // GetTempPath already ends with a separator, so the added backslash gives a doubled
            // one, which Windows path handling accepts.
            string tempFileName = System.IO.Path.GetTempPath() + @"\" + System.Guid.NewGuid().ToString() + ".wpl";
            if (externalVideoPlayer == ExternalVideoPlayer.VlcPlayer)
            {
                body = XspfBody;
                entry = XspfEntry;
                tempFileName = System.IO.Path.GetTempPath() + @"\" + System.Guid.NewGuid().ToString() + ".xspf";
            }
            else if (externalVideoPlayer == ExternalVideoPlayer.MediaPlayerClassic)
            {
                body = M3uBody;
                entry = M3uEntry;
                tempFileName = System.IO.Path.GetTempPath() + @"\" + System.Guid.NewGuid().ToString() + ".m3u";
            }

            StringBuilder entries = new StringBuilder();
            // True for the WPL and XSPF templates, since only M3U compares equal to M3uBody.
            bool isXml = body != M3uBody;
            foreach (string fileName in fileNames)
            {
                // The XML formats get file names and title escaped, so characters like & or <
                // stay text.
                entries.Append(string.Format(entry, isXml ? System.Security.SecurityElement.Escape(fileName) : fileName));
            }

            // For example, M3U with title "Mix" and files a.avi and b.avi gives
            // "#Mix\r\na.avi\r\nb.avi\r\n". An empty list leaves just the body with no entries.
            string source = string.Format(body, entries.ToString(), isXml ? System.Security.SecurityElement.Escape(title) : title);
            // WriteAllText writes UTF-8 without a byte-order mark, which matches the encoding the
            // XSPF header declares.
            System.IO.File.WriteAllText(tempFileName, source);
            return tempFileName;
        }
    }
}
