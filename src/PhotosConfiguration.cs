/*
 * Photos section: matched extensions, source folders, the slide transition, and AutoScan and
 * IsActive flags. The constructor gives empty lists, an active section and a Random transition.
 * XmlArrayItem names each entry element, such as <FolderName> for a folder.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace MultiMediaCenter
{
    public class PhotosConfiguration
    {
        public PhotosConfiguration()
        {
            IsActive = true;
            TransitionEffect = PhotoConfigurationTransition.Random;
            FileTypes = new List<string>();
            SourceFolders = new List<string>();
        }

        [XmlArrayItem("Extension")]
        public List<string> FileTypes { get; set; }
        [XmlArrayItem("FolderName")]
        public List<string> SourceFolders { get; set; }
        public PhotoConfigurationTransition TransitionEffect { get; set; }
        public bool AutoScan { get; set; }
        public bool IsActive { get; set; }
    }
}
