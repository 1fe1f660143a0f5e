/*
 * Scans source folders for files with chosen extensions, arranges the found items into a folder
 * tree, and flattens that tree back into lists. GetFileList walks each source folder recursively
 * through AddFolder, makes one item per matching file through AddItem, and sorts the result by
 * full file path. BuildTree then files each item under folder items built from its RelativePath.
 * AsList and AsFileList walk a built tree depth first. The self-referencing constraint lets the
 * static methods create and return the derived type, so a subclass such as StreamingItem gets
 * lists and trees of its own class.
 */
namespace MultiMediaCenter
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Serialization;

    /// <summary>
    /// An item is a folder when FileName is null or empty and a file otherwise; folders carry the
    /// tree in Children, while file items made by AddItem leave Children unset.
    /// </summary>
    public class BaseItem<T> where T : BaseItem<T>, new()
    {
        public string Title
        {
            get { return _title; }
            set
            {
                // Underscores become spaces on every assignment, so a file named My_Holiday.avi
                // gets the title "My Holiday"; the value must not be null, since Replace is called
                // on it.
                _title = value;
                _title = _title.Replace('_', ' ');
            }
        }

        public List<T> Children { get; set; } 

        public string FileName { get; set; }
        /// <summary>
        /// For a file, the directory that contains it; for a folder built by BuildTree, the
        /// folder's full path.
        /// </summary>
        public string FolderName { get; set; }
        /// <summary>
        /// The top-level source folder the item was found under, not its immediate parent, so
        /// RelativePath is measured from that root.
        /// </summary>
        public string SourcePath { get; set; }

        [XmlIgnore]
        public string RelativePath
        {
            get
            {
                // Gives the folder path below the source path without the leading separator; for
                // example C:\\Media\\Films under C:\\Media or C:\\Media\\ gives "Films".
                if (FolderName.Length <= SourcePath.Length)
                {
                    // An item lying directly in its source folder has FolderName equal to
                    // SourcePath, so its relative path is empty and BuildTree files it under the
                    // root.
                    return string.Empty;
                }
                string folderName = FolderName.Substring(SourcePath.Length).TrimStart(Path.DirectorySeparatorChar);
                return folderName;
            }
        }

        [XmlIgnore]
        public bool IsFolder
        {
            get { return string.IsNullOrEmpty(FileName); }
        }
        
        [XmlIgnore]
        public bool IsFile
        {
            get { return !IsFolder; }
        }

        [XmlIgnore]
        public string FileSizeForDisplay
        {
            get { return Utility.FormatBytesToDisplayFileSize(FileSize); }
        }

        /// <summary>
        /// Cache for FileSize; null means the size has not been read yet.
        /// </summary>
        long? _fileSize = null;
        [XmlIgnore]
        public long FileSize
        {
            // The size is read from disk only on the first access and kept afterwards. A file that
            // does not exist is cached as 0, folders report 0 without touching the cache, and
            // assigning FileSize replaces the cached value.
            get
            {
                if (!IsFile)
                    return 0;
                if (_fileSize == null)
                {
                    if (File.Exists(FileName))
                    {
                        _fileSize = new FileInfo(FileName).Length;
                    }
                    else
                    {
                        _fileSize = 0;
                    }
                }

                return _fileSize.Value;
            }
            set
            {
                _fileSize = value;
            }

        }

        [XmlIgnore]
        public bool HasSubfolder
        {
            get
            {
                // Only direct children are checked; null or empty Children gives false.
                if (Children != null && Children.Count > 0)
                {
                    foreach (var child in Children)
                    {
                        if (child.IsFolder)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Matches on the last segment of each child folder's FolderName, ignoring case, so
        /// C:\Media\Films matches "films". File children are skipped, the first match wins, and
        /// Children must be non-null.
        /// </summary>
        public BaseItem<T> GetFolderByFolderName(string folderName)
        {
            foreach (var child in Children)
            {
                if (child.IsFolder)
                {
                    var name = Path.GetFileName(child.FolderName);
                    if (string.Compare(name, folderName, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        return child;
                    }
                }
            }
            return null;
        }

        private string _title = string.Empty;

        /// <summary>
        /// Makes one file item: the title comes from the name without its extension and FolderName
        /// from the file's directory, while SourcePath is the top source folder passed down the
        /// recursion rather than that directory.
        /// </summary>
        private static void AddItem(List<T> items, string parentFolder, string fileName)
        {
            var item = new T();
            item.FileName = fileName;
            item.Title = Path.GetFileNameWithoutExtension(fileName);
            item.FolderName = Path.GetDirectoryName(fileName);
            item.SourcePath = parentFolder;
            items.Add(item);
        }

        /// <summary>
        /// Recursively adds matching files in folder and all its subfolders. fileTypes must already
        /// hold upper-case extensions with their leading dot, such as .AVI, because that is what
        /// Path.GetExtension followed by ToUpper produces.
        /// </summary>
        private static void AddFolder(List<T> items, string parentFolder, string folder, List<string> fileTypes)
        {
            // An exception while listing this folder ends the scan of this folder only, and items
            // already added stay. Each recursive call has its own catch, so a failing subfolder
            // does not stop its siblings.
            try
            {
                foreach (var filename in Directory.GetFiles(folder))
                {
                    if (fileTypes.Contains(Path.GetExtension(filename).ToUpper()))
                    {
                        AddItem(items, parentFolder, filename);
                    }
                }

                foreach (var subFolder in Directory.GetDirectories(folder))
                {
                    AddFolder(items, parentFolder, subFolder, fileTypes);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Normalizes the wanted extensions once and then scans each existing source folder in
        /// turn. Source folders that do not exist are skipped, and a source folder listed twice
        /// yields its files twice.
        /// </summary>
        public static List<T> GetFileList(List<string> fileTypes, List<string> sourceFolders)
        {
            List<T> items = new List<T>();
            List<string> convertList = new List<string>();
            foreach (var fileType in fileTypes)
            {
                // Trimming and upper-casing here lets callers pass " .avi" or ".Avi"; the leading
                // dot is still required.
                convertList.Add(fileType.ToUpper().Trim());
            }

            foreach (var sourceFolder in sourceFolders)
            {
                // A failure at the top level of one source folder drops the rest of that folder,
                // but the loop goes on with the next source folder.
                try
                {
                    if (Directory.Exists(sourceFolder))
                    {
                        foreach (var filename in Directory.GetFiles(sourceFolder))
                        {
                            if (convertList.Contains(Path.GetExtension(filename).ToUpper()))
                            {
                                AddItem(items, sourceFolder, filename);
                            }
                        }
                        foreach (var subFolder in Directory.GetDirectories(sourceFolder))
                        {
                            AddFolder(items, sourceFolder, subFolder, convertList);
                        }
                    }
                }
                catch
                {
                }
            }

            // Sorting uses the default string comparison of the full path, so the order follows
            // folder paths and names rather than the order of the source folders.
            return items.OrderBy(item => item.FileName).ToList();
        }

        /// <summary>
        /// Builds the tree below a root titled title: each item goes under folder items made along
        /// its RelativePath, and a folder met again, from the same or another source folder, is
        /// reused; files keep the order of the list.
        /// </summary>
        public static T BuildTree(List<T> items, string title)
        {
            var root = new T();
            root.Title = title;
            root.Children = new List<T>();
            foreach (var item in items)
            {
                BaseItem<T> parent = root;
                string folderName = item.SourcePath;
                // For an item with SourcePath C:\Media and FolderName C:\Media\Films\Action,
                // RelativePath is Films\Action. The loop finds or makes Films under the root, then
                // Action under Films, and adds the item to Action.
                if (item.RelativePath.Length > 0)
                {
                    foreach (var name in item.RelativePath.Split(Path.DirectorySeparatorChar))
                    {
                        // folderName accumulates the full path of the folder being visited, so a
                        // new folder's FolderName ends in name, which is the segment
                        // GetFolderByFolderName later matches on.
                        folderName = Path.Combine(folderName, name);
                        var folder = parent.GetFolderByFolderName(name);
                        if (folder == null)
                        {
                            var newFolder = new T();
                            newFolder.Title = name;
                            newFolder.FolderName = folderName;
                            // A folder created for the first item keeps that item's SourcePath,
                            // even when later items from other source folders are filed under it.
                            newFolder.SourcePath = item.SourcePath;
                            newFolder.Children = new List<T>();
                            parent.Children.Add(newFolder);
                            folder = newFolder;
                        }
                        parent = folder;
                    }
                }
                parent.Children.Add(item);
            }
            return root;
        }

        /// <summary>
        /// Depth-first pre-order: each item is followed at once by the contents of its subtree, so
        /// a folder appears ahead of its files.
        /// </summary>
        private List<T> AsListDoExpandFolders()
        {
            var listTop = new List<T>();
            if (this.Children != null)
            {
                this.AddSubItemsDoExpandFolders(this, listTop);
            }
            return listTop;
        }

        private void AddSubItemsDoExpandFolders(BaseItem<T> item, List<T> list)
        {
            foreach (var subitem in item.Children)
            {
                list.Add(subitem);
                if (subitem.IsFolder)
                {
                    AddSubItemsDoExpandFolders(subitem, list);
                }
            }
        }

        /// <summary>
        /// Despite the name, folder items stay in the result; Distinct drops repeated entries using
        /// T's equality and keeps the first occurrence.
        /// </summary>
        public List<T> AsFileList()
        {
            return AsListDoExpandFolders().Distinct().ToList();
        }

        /// <summary>
        /// Walks the same depth-first order as AddSubItemsDoExpandFolders and descends into every
        /// folder.
        /// </summary>
        private void AddSubItemsWithFolders(BaseItem<T> item, List<T> list)
        {
            foreach (var subitem in item.Children)
            {
                list.Add(subitem);
                if (subitem.IsFolder)
                {
                    AddSubItemsDoExpandFolders(subitem, list);
                }
            }
        }

        /// <summary>
        /// Gives the same order as AsFileList but keeps repeated entries; an item with null
        /// Children gives an empty list.
        /// </summary>
        public List<T> AsList()
        {
            var listTop = new List<T>();
            if (this.Children != null)
            {
                this.AddSubItemsWithFolders(this, listTop);
            }
            return listTop;
        }
    }
}
