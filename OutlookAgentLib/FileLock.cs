/*
 * Holds an exclusive handle on a file for as long as the object lives, and releases it on Dispose.
 */
using System;
using System.IO;

namespace OutlookAgentLib
{
    /// <include file="FileLock.doc.xml" path='docs/member[@name="FileLock"]/FileLock/*' />
    public class FileLock : IDisposable
    {
        private FileStream File;
        private string Path;

        /// <include file="FileLock.doc.xml" path='docs/member[@name="FileLock.#ctor"]/FileLock/*' />
        /// <exclude />
        public FileLock(string path)
        {
            Log.Information("Creating file lock: " + path);

            Path = path;
            // OpenOrCreate makes an empty file if none exists, and FileShare.None makes any other
            // open of this file fail until Close.
            File = System.IO.File.Open(path, FileMode.OpenOrCreate, FileAccess.Read, FileShare.None);

            if (File == null)
            {
                Log.Warning("Failed to create file lock.");
            }
            
        }

        /// <include file="FileLock.doc.xml" path='docs/member[@name="FileLock.Dispose"]/Dispose/*' />
        /// <exclude />
        public void Dispose()
        {
            // Close releases the lock, so the object should be disposed, for example in a using
            // block.
            if (File != null)
            {
                Log.Information("Releasing file lock: " + Path);
                File.Close();
            }
        }
    }

}
