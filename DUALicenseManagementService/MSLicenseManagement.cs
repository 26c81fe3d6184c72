using System;
using System.Security.Cryptography;
using OutlookAgentLib;

namespace DUALicenseManagementService
{
    /// <summary>
    /// Exposes one query, GetOfficePath, which reads Outlook installation details through
    /// OutlookRegistry.
    /// </summary>
    public class MSLicenseManagement
    {

        public MSLicenseManagement()
        {

        }

        public string GetOfficePath()
        {
            // Starts as an empty string, which is also what callers receive when either registry
            // lookup throws.
            string officeInstallPath = string.Empty;

            try
            {
               // Both registry queries sit inside the try, so an exception from either one is
               // caught and logged below.
               var bitnessOfInstalledOutlook = OutlookRegistry.GetBitnessOfInstalledOutlookVersion();
                var installedOutlookVersion = OutlookRegistry.GetInstalledOutlookVersion();
            }
            catch (Exception exGetOfficePath)
            {
                // Failures are logged and not rethrown, so callers get the empty path instead of
                // an exception.
                Log.Error(exGetOfficePath, "Exception in GetOfficePath()");
            }

            return officeInstallPath;
        }
    }
}
