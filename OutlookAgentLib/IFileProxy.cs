/*
 Part of Desktop Update Agent

 Contains: Files Proxy, which is used to isolate file services from core functionality.
 This is used primarily to aid in unit testing.
*/
using System.IO;

namespace OutlookAgentLib
{
    /// <summary>
    /// Interface of File Proxy.
    /// </summary>
    public interface IFileProxy
    {
        /// <summary>
        /// A proxy so that file reads, writes and deletes can be replaced in unit tests.
        /// </summary>
        void WriteAllText(string path, string content);

        string ReadAllText(string path);

        void DeleteFile(string path);
    }
}
