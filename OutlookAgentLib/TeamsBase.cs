/*
 * Reports whether the named app is the current user's default instant-messaging provider by
 * comparing the DefaultIMApp value under HKCU SOFTWARE\IM Providers, ignoring case. A missing key,
 * a non-string value or a blank value gives false.
 */
using Microsoft.Win32;

namespace OutlookAgentLib
{
    public static class TeamsBase
    {
        public static bool IsActive(string teamsAppName)
        {
            using (var key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\IM Providers"))
            {
                if (key == null) return false;

                var imApp = key.GetValue("DefaultIMApp") as string;
                if (!string.IsNullOrWhiteSpace(imApp) &&
                    imApp.Equals(teamsAppName, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
