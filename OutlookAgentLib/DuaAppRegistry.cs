/*
 * Reads and writes named values under one key of the current user's registry hive. Reads open the
 * key read-only and yield null when the key or value is absent, writes create the key on first
 * use, and deletion skips a missing key or value. The access token is rebuilt from two stored
 * strings, with the passphrase passed first.
 */
using Microsoft.Win32;
using ObvaTro.DUA.AccessToken;
using System;

namespace OutlookAgentLib
{
    /// <summary>
    /// The agent's own values under HKEY_CURRENT_USER\Software\Contoso\DUA. Installation stores
    /// the encrypted access token there as "AccessToken", with the passphrase it was made with as
    /// "AccessTokenPassphrase".
    /// </summary>
    public class DuaAppRegistry : IDuaAppRegistry
    {
        public const string AgentKeyPath = @"Software\Contoso\DUA";

        /// <summary>
        /// A missing or unreadable token gives an empty token, never null.
        /// </summary>
        public DuaAccessToken ReadSecuredAccessToken()
        {
            try
            {
                // Either stored string is null when its value is absent; both still go to the
                // handler.
                var token = new AccessTokenHandler().DeserializeToken(GetStringValue("AccessTokenPassphrase"), GetStringValue("AccessToken"));
                if (token != null)
                    return token;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception in ReadSecuredAccessToken()");
            }

            return new DuaAccessToken();
        }

        /// <summary>
        /// A missing value gives null.
        /// </summary>
        public string GetStringValue(string name)
        {
            return GetValue(name) as string;
        }

        public void SetStringValue(string name, string value)
        {
            SetValue(name, value, RegistryValueKind.String);
        }

        public void SetBinaryValue(string name, byte[] value)
        {
            SetValue(name, value, RegistryValueKind.Binary);
        }

        public void DeleteValue(string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(AgentKeyPath, true))
            {
                // The false argument makes a missing value a no-op instead of an error.
                key?.DeleteValue(name, false);
            }
        }

        public static long? GetQwordValue(string name)
        {
            // A DWORD value comes back as an int, so this cast yields null; only a QWORD value
            // gives a number.
            return GetValue(name) as long?;
        }

        public static byte[] GetBinaryValue(string name)
        {
            return GetValue(name) as byte[];
        }

        private static object GetValue(string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(AgentKeyPath))
            {
                // Each read opens and closes the key anew, so a value written in between is seen
                // on the next call.
                return key?.GetValue(name);
            }
        }

        private static void SetValue(string name, object value, RegistryValueKind kind)
        {
            // CreateSubKey opens the key writable and creates any missing part of the path, so the
            // first write needs no setup.
            using (var key = Registry.CurrentUser.CreateSubKey(AgentKeyPath))
            {
                key.SetValue(name, value, kind);
            }
        }
    }
}
