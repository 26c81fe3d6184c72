/*
 * Decides whether Office runs in shared computer licensing mode by reading SharedComputerLicensing
 * under the Click-to-Run configuration key, in the 64-bit view of HKLM. A missing key, an absent
 * or empty value, or any exception all yield false, so only the log tells "disabled" apart from
 * "unreadable".
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Security.Principal;

namespace OutlookAgentLib
{
    public class MSLicenseCleanup
    {
        /// <summary>
        /// Checks if Office is In Shared Computer Licensing (SCA) Mode
        /// </summary>
        /// <returns>True if SCA is enabled, false otherwise.</returns>
        public static bool isSCA()
        {
            bool result = false;

            try
            {
                using (RegistryKey localKey = RegistryBase.GetBaseLocalMachineKey())
                {
                    if (localKey == null)
                    {
                        Log.Information("isSCA - Error opening HKLM");
                        return result;
                    }

                    using (RegistryKey key = localKey.OpenSubKey(Constants.ClickToRunConfiguration))
                    {
                        if (key == null)
                        {
                            Log.Information("Error opening HKLM-{0}", Constants.ClickToRunConfiguration);
                            return result;
                        }

                        // A value stored as a non-string kind makes this cast throw, and the catch
                        // turns that into false.
                        string value = (string)key.GetValue("SharedComputerLicensing");
                        if (string.IsNullOrEmpty(value))
                            return result;

                        // Any string that contains the character 1 counts: "1" gives true and "0"
                        // gives false.
                        result = value.Contains("1");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("isSCA: " + ex.Message);
            }
            return result;
        }
    }
}
