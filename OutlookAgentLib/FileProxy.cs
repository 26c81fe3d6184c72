/*
 * Wraps whole-file write, read and delete behind IFileProxy, with reads limited by size.
 */
namespace OutlookAgentLib
{
    using System;
    using System.IO;

    /// <include file="FileProxy.doc.xml" path='docs/member[@name="FileProxy"]/FileProxy/*' />
    public class FileProxy : IFileProxy
    {
        /// <summary>
        /// 128 × 1024 = 131072 bytes.
        /// </summary>
        const int MaxConfigFileSize = 131072; //128KB

        /// <include file="FileProxy.doc.xml" path='docs/member[@name="FileProxy.WriteAllText"]/WriteAllText/*' />
        public void WriteAllText(string path, string content)
        {
            File.WriteAllText(path, content);
        }

        /// <include file="FileProxy.doc.xml" path='docs/member[@name="FileProxy.ReadAllText"]/ReadAllText/*' />
        public string ReadAllText(string path)
        {
            FileInfo fileInfo = new FileInfo(path);
            // Strictly greater, so a file of exactly 131072 bytes is still read; the check covers
            // only reads, not writes.
            if (fileInfo.Length > MaxConfigFileSize) 
            {
                throw new Exception("File is too big");
            }

            return File.ReadAllText(path);
        }

        /// <include file="FileProxy.doc.xml" path='docs/member[@name="FileProxy.DeleteFile"]/DeleteFile/*' />
        public void DeleteFile(string path)
        {
            // No existence check is made here, so the outcome for a missing file is whatever
            // File.Delete does.
            File.Delete(path);
        }
    }
}
