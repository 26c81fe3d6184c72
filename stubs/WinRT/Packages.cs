// Stands in for the WinRT package manager: Windows.Management.Deployment.PackageManager and
// Windows.ApplicationModel (Package, PackageId). This machine has no app packages installed,
// so every query finds none.
using System;
using System.Collections.Generic;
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
        /// <summary>An empty security identifier means the current user.</summary>
        public IEnumerable<Package> FindPackagesForUser(string userSecurityId)
        {
            if (userSecurityId == null) throw new ArgumentNullException(nameof(userSecurityId));
            return new List<Package>();
        }
    }
}
