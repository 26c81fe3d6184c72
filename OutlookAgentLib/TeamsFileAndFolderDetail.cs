using System;
using System.Linq;

namespace OutlookAgentLib
{
    /// <summary>
    ///     Implements a single item from Sheet1 of TeamsFilesAndFoldersToRemove.xlsx
    /// </summary>
    public class TeamsFileAndFolderDetail
    {
        /// <summary>
        ///     Item is either a File or Folder
        /// </summary>
        public FileOrFolder FileOrFolder { get; set; } = FileOrFolder.Unknown;

        /// <summary>
        /// Both properties are false while the kind is Unknown, so an item built without a kind is
        /// neither deleted nor backed up.
        /// </summary>
        public bool IsFolder => this.FileOrFolder == FileOrFolder.Folder;
        public bool IsFile => this.FileOrFolder == FileOrFolder.File;
        /// <summary>
        ///     Single name (not full path) for file or folder item
        /// </summary>
        public string Name { set; get; } = string.Empty;
    }
}
