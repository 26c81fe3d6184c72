/*
 Part of Desktop Update Agent

 Agent Registry functionality
*/
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Permissions;
using ObvaTro.DUA.AccessToken;

namespace OutlookAgentLib
{
    public interface IDuaAppRegistry
    {
        /// <summary>
        /// This is the only member that returns a typed object; the others read, write or delete
        /// values by string name.
        /// </summary>
        DuaAccessToken ReadSecuredAccessToken();
        string GetStringValue(string name);
        void SetStringValue(string name, string value);
        /// <summary>
        /// Byte-array counterpart of SetStringValue.
        /// </summary>
        void SetBinaryValue(string name, byte[] value);
        void DeleteValue(string name);
    }
}
