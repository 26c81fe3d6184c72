using System;
using System.Net;
using System.Net.NetworkInformation;

namespace OutlookAgentLib
{
    /// <summary>
    /// Various network utilities.
    /// </summary>
    public class NetworkRoutines
    {
        /// Returns the default FQDN for the system. 
        /// 
        /// <returns>The Full Qualified Domain Name for the default network adapter.</returns>
        public static string GetHostFQDN()
        {
            // Get domain name of the device
            var domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;

            // Send computer name to parse
            string computerName = Dns.GetHostName();

            // An empty or whitespace domain means the machine has no DNS suffix, so the bare host
            // name is returned.
            if (string.IsNullOrWhiteSpace(domainName)) // User PC is not part of a domain, or computer name already FQDN
            {
                return computerName;
            }
            else if (computerName.EndsWith($".{domainName}")) // Computer name already ends with domain name aka the FQDN
            {
                return computerName;
            }

            // Example: host PC01 in domain corp.example gives PC01.corp.example.
            return $"{computerName}.{domainName}";
        }
    }
}
