/*
 Part of Desktop Update Agent

 Contains: Directory Proxy, which is used to isolate file services from core functionality.
 This is used primarily to aid in unit testing.
*/
using System;
using System.IO;

namespace OutlookAgentLib
{
    /// <summary>
    /// Values are single bits, so File | Folder (3) can describe a path whose kind matches either.
    /// </summary>
    [Flags]
      public enum FileOrFolder
    {
        /// <summary>
        /// Zero means neither flag is set, and it is the default for an uninitialised value.
        /// </summary>
        Unknown = 0,
        File = 1 << 0,
        Folder = 1 << 1
    }

    /// <summary>
    /// Interface of Directory Proxy.
    /// </summary>
    public interface IDirectoryProxy
    {
        /// <summary>
        /// Determines whether the specified path refers to an existing directory on disk.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        bool Exists(string path);

        /// <summary>
        /// Creates all directories and subdirectories in the specified path unless they
        /// already exist.
        /// </summary>
        /// <param name="path">The directory to create.</param>
        /// <returns>An object that represents the directory at the specified path.
        ///         This object is returned regardless of whether a directory at the specified
        ///         path already exists.</returns>
        DirectoryInfo CreateDirectory(string path);

        /// <summary>
        /// All files and subdirectories that are found in the source directory
        /// will be processed according to the options that follow
        ///  Windows security is considered in the same manner as in the File Explorer.
        ///  For example: if a subfolder is found that the account context doesn't have access to
        ///  then that subfolder will not be processed.
        /// </summary>
        /// <param name="sourceDirName">The path of the subdirectory that is to be moved</param>
        /// <param name="destDirName">The path to the new location for source directory with optional name specified</param>
        void Move(string sourceDirName, string destDirName);

        /// <summary>
        /// Returns the value of specified known folder path.
        /// </summary>
        /// <param name="folderId">folder type id</param>
        /// <param name="pszPath">This contains the actual value of the specified known folder once this method has been called</param>
        /// <returns>an hresult, as an interop call it could return a number of error codes. For the most pert 0 will represent a no error state.</returns>
        int GetKnownFolderPath(ref Guid folderId, out string pszPath);

        /// <summary>
        /// Sets the specified known folder path.
        /// </summary>
        /// <param name="folderId">folder type id</param>
        /// <param name="path">The path to which folder location should be set.</param>
        int SetKnownFolderPath(ref Guid folderId, string path);

        /// <summary>
        /// All files and subdirectories within the given path will be deleted, but the directory itself will not be deleted
        /// Windows security is considered in the same manner as in the File Explorer.
        /// For example.  If the subfolder is protected from the user account context this directory will not be removed
        /// </summary>
        /// <param name="path">Path to the target directory</param>
        void ClearDirectory(string path);
    }
}
