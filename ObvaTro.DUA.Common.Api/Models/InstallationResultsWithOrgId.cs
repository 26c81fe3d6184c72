/*
 * Extends an installation report with an organization id and a UTC installation timestamp.
 */
using System;

namespace ObvaTro.DUA.Common.Api.Models
{
    public class InstallationResultsWithOrgId : InstallationResults
    {
        public string OrgId { get; set; }
        public DateTime InstallationDate { get; set; }

        /// <summary>
        /// Copies each field of the given report, sets OrgId from the argument and stamps
        /// InstallationDate with the current UTC time. The Addresses array reference is shared
        /// rather than copied, and a null report throws NullReferenceException.
        /// </summary>
        public static InstallationResultsWithOrgId Create(
            string orgId,
            InstallationResults installationResults)
        {
            return new InstallationResultsWithOrgId
            {
                Addresses = installationResults.Addresses,
                AgentVersion = installationResults.AgentVersion,
                Hostname = installationResults.Hostname,
                OrgId = orgId,
                InstallationStatus = installationResults.InstallationStatus,
                InstallationDate = DateTime.UtcNow,
            };
        }
    }
}
