/*
 Part of Desktop Update Agent

 Outlook profile processing functionality
*/
using System.ServiceProcess;

namespace OutlookAgentLib
{
    /// <summary>
    /// RDO Profile Configuration Routines
    /// </summary>
    public interface IProfileRoutines
    {
        /// <summary>
        /// Each operation returns a ProfileResults value so that a status can be passed back to the
        /// caller.
        /// </summary>
        ProfileResults TransferSettingsFromOldProfile(string srcProfileName);
        bool IsMSEMSDone(string emailAddress, string profileName);
        ProfileResults PostProcessProfileSignatures(string srcProfileName);
    }
}
