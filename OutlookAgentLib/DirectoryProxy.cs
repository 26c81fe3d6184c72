/*
 * Exposes directory operations and the Windows shell's known-folder lookup and update through
 * IDirectoryProxy, so callers work with folders through an interface. Most members pass straight
 * through to System.IO.Directory. The two known-folder methods share one flag and always ask about
 * the current user. ClearDirectory empties a folder and logs each step.
 */
namespace OutlookAgentLib
{
    using System.IO;
    using System.Runtime.InteropServices;

    /// <include file="DirectoryProxy.doc.xml" path='docs/member[@name="DirectoryProxy"]/DirectoryProxy/*' />
    public class DirectoryProxy : IDirectoryProxy
    {
        /// <summary>
        /// Passed to both shell calls so the shell uses the literal folder path rather than a form
        /// rewritten with environment variables.
        /// </summary>
        const uint KF_FLAG_DONT_UNEXPAND = 0x00002000;

        /// <summary>
        /// Both imports return an HRESULT where zero means success; the zero token passed below
        /// selects the current user.
        /// </summary>
        [DllImport("shell32.dll")]
        static extern int SHGetKnownFolderPath(ref System.Guid folderId, uint flags, System.IntPtr token, [MarshalAs(UnmanagedType.LPWStr)] out string pszPath);

        [DllImport("shell32.dll")]
        static extern int SHSetKnownFolderPath(ref System.Guid folderId, uint flags, System.IntPtr token, [MarshalAs(UnmanagedType.LPWStr)] string path);

        /// <include file="DirectoryProxy.doc.xml" path='docs/member[@name="DirectoryProxy.Exists"]/Exists/*' />
        /// <exclude />
        public bool Exists( string path )
        {
            // Gives false rather than throwing when the path is missing, invalid or inaccessible.
            return Directory.Exists( path );
        }

        /// <include file="DirectoryProxy.doc.xml" path='docs/member[@name="DirectoryProxy.CreateDirectory"]/CreateDirectory/*' />
        /// <exclude />
        public DirectoryInfo CreateDirectory( string path )
        {
            // Also creates missing parent folders, and returns the existing directory if it is
            // already there.
            return Directory.CreateDirectory( path );
        }

        /// <include file="DirectoryProxy.doc.xml" path='docs/member[@name="DirectoryProxy.Move"]/Move/*' />
        /// <exclude />
        public void Move( string sourceDirName, string destDirName )
        {
            Directory.Move( sourceDirName, destDirName );
        }

        /// <include file="DirectoryProxy.doc.xml" path='docs/member[@name="DirectoryProxy.GetKnownFolderPath"]/GetKnownFolderPath/*' />
        /// <exclude />
        public int GetKnownFolderPath(ref System.Guid folderId, out string pszPath)
        {
            pszPath = "";
            // The HRESULT is returned unchanged, so callers should check for zero before using
            // pszPath.
            return SHGetKnownFolderPath(ref folderId, KF_FLAG_DONT_UNEXPAND, System.IntPtr.Zero, out pszPath);
        }

        /// <include file="DirectoryProxy.doc.xml" path='docs/member[@name="DirectoryProxy.SetKnownFolderPath"]/SetKnownFolderPath/*' />
        /// <exclude />
        public int SetKnownFolderPath(ref System.Guid folderId, string path)
        {
            return SHSetKnownFolderPath(ref folderId, KF_FLAG_DONT_UNEXPAND, System.IntPtr.Zero, path);
        }

        /// <include file="DirectoryProxy.doc.xml" path='docs/member[@name="DirectoryProxy.ClearDirectory"]/ClearDirectory/*' />
        /// <exclude />
        public void ClearDirectory(string path)
        {
            // Only the contents are removed; the folder at path itself stays in place, empty if
            // every delete succeeds.
            Log.Information("Removing folder (recursive): " + path);

            if (!Directory.Exists(path))
            {
                Log.Information("Directory not found: " + path);
                return;
            }

            DirectoryInfo directory = new DirectoryInfo(path);

            // Files are removed first, then each subfolder recursively; a failed delete is logged
            // and skipped so the remaining entries are still tried.
            foreach (FileInfo file in directory.GetFiles())
            {
                try
                {
                    Log.Information("Removing file: " + file.FullName);
                    file.Delete();
                }
                catch (System.Exception e)
                {
                    Log.Error(e.Message);
                }
            }

            foreach (DirectoryInfo subDirectory in directory.GetDirectories())
            {
                try
                {
                    Log.Information("Removing folder (recursive): " + subDirectory.FullName);
                    subDirectory.Delete(true);
                }
                catch (System.Exception e)
                {
                    Log.Error(e.Message);
                }
            }
        }

        
    }

}
