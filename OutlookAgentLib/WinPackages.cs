using System;
using Windows.ApplicationModel;
using Windows.Management.Deployment;

namespace OutlookAgentLib
{
    public class WinPackages
    {
        /// <summary>
        ///     Can be used to determine if a specified package is installed
        /// </summary>
        /// <param name="packageName">Package name to search for</param>
        /// <param name="publisherId">Package publisher Id to match</param>
        /// <returns>true if specified package found</returns>
        public static bool IsPackageInstalled(string packageName, string publisherId)
        {

            Log.Verbose("Searching for installed package: " + packageName + " publisher ID: " + publisherId);

            bool packageFound = false;

            var packageManager = new PackageManager();
            // An empty user security identifier asks for the current user's packages.
            foreach (Package package in packageManager.FindPackagesForUser(string.Empty)) {
                // Both name and publisher ID must match, ignoring case; the first match ends the
                // search.
                if (string.Equals(package.Id.Name, packageName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(package.Id.PublisherId, publisherId, StringComparison.OrdinalIgnoreCase)) {
                    Log.Verbose("Found installed package: " + packageName + " publisher ID: " + publisherId);
                    packageFound = true;
                    break;
                }
            }
            if (!packageFound) {
                Log.Verbose("Package: " + packageName + " publisher ID: " + publisherId + " has not been found");
            }
            return packageFound;
        }
        
    } // end class
} // end namespace
