// Stands in for the WinRT package manager: Windows.Management.Deployment.PackageManager and
// Windows.ApplicationModel (Package, PackageId). It lists the packages registered for the user
// where Windows records them: one key per package, named by its full name
// Name_Version_Arch_ResourceId_PublisherId, under RepositoryPackages in HKCU (stubs/seed-apps.sh
// registers some). None registered, none found.
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Windows.ApplicationModel;

namespace Windows.ApplicationModel
{
    public sealed class PackageId
    {
        internal PackageId(string name, string publisherId)
        {
            Name = name;
            PublisherId = publisherId;
        }

        public string Name { get; }
        public string PublisherId { get; }
    }

    public sealed class Package
    {
        internal Package(PackageId id)
        {
            Id = id;
        }

        public PackageId Id { get; }
    }
}

namespace Windows.Management.Deployment
{
    public sealed class PackageManager
    {
        private const string RepositoryPackages = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";

        /// <summary>An empty security identifier means the current user.</summary>
        public IEnumerable<Package> FindPackagesForUser(string userSecurityId)
        {
            if (userSecurityId == null) throw new ArgumentNullException(nameof(userSecurityId));
            var packages = new List<Package>();
            using (var key = Registry.CurrentUser.OpenSubKey(RepositoryPackages))
            {
                foreach (var fullName in key?.GetSubKeyNames() ?? new string[0])
                {
                    var parts = fullName.Split('_');
                    if (parts.Length == 5)
                        packages.Add(new Package(new PackageId(parts[0], parts[4])));
                }
            }
            return packages;
        }
    }
}
