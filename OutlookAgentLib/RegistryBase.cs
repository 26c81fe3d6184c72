using Microsoft.Win32;
using System;

namespace OutlookAgentLib
{
    public class RegistryBase
    {
        /// <summary>
        /// Forces the 64-bit view, so a 32-bit process reads the native keys and not the
        /// WOW6432Node redirect.
        /// </summary>
        public static RegistryKey GetBaseLocalMachineKey()
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        }

        public static RegistryKey GetBaseCurrentUserKey()
        {
            return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        }

        public static RegistryKey GetBasePathRegistryKey(string root, bool bWritable = false)
        {
            RegistryKey rKey = null;

            try
            {
                // Opens under HKCU without the 64-bit override of the helpers above; returns null
                // if the path is missing.
                rKey = Registry.CurrentUser.OpenSubKey(root, bWritable);
            }
            catch (Exception ex)
            {
				Log.Error(ex, "Exception in GetBaseODBPathRegistryKey()");
            }

            return rKey;
        }

        /// <summary>
        /// An empty value is still written, as long as it converts to bytes; the write is skipped
        /// when a stored value already decodes to i_Val.
        /// </summary>
        public void SetKeyTextTypeAllowEmpty(RegistryKey i_RegKey, string i_Key, string i_Val)
        {
            try
            {
                if (i_RegKey != null && !string.IsNullOrEmpty(i_Key))
                {
                    string curVal = string.Empty;

                    var value = i_RegKey.GetValue(i_Key);
                    if (value != null)
                        curVal = ((byte[])value).ArrayToString();

                    //If the values are different, or none is stored, write the right one.
                    if (value == null || curVal != i_Val)
                    {
                        var t_Val = i_Val.StringToByteArray();

                        if (t_Val != null)
                            i_RegKey.SetValue(i_Key, t_Val, RegistryValueKind.Binary);
                    }
                }
            }
            catch (Exception ex)
            {
				Log.Error(ex, "Exception in SetKeyTextTypeAllowEmpty()");
            }
        }
    }
}
