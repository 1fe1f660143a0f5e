/*
 * Music section: the extensions to match, the folders to scan, and AutoScan and IsActive flags.
 * XmlArrayItem names each list element, so an entry is written as <Extension>.mp3</Extension>. The
 * constructor starts with empty lists and the section turned on.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace MultiMediaCenter
{

    public class MusicConfiguration
    {
        public MusicConfiguration()
        {
            IsActive = true;
            FileTypes = new List<string>();
            SourceFolders = new List<string>();
        }

        [XmlArrayItem("Extension")]
        public List<string> FileTypes { get; set; }
        [XmlArrayItem("FolderName")]
        public List<string> SourceFolders { get; set; }
        public bool AutoScan { get; set; }
        public bool IsActive { get; set; }
    }
}
