/*
 * Test double for profile routines that reports success for every step without touching a profile.
 */
using System.Linq;

namespace OutlookAgentLib
{
    public class TestProfileRoutines : IProfileRoutines
    {
        /// <summary>
        /// Logs three times with one-second pauses, so each call takes about three seconds.
        /// </summary>
        public ProfileResults TransferSettingsFromOldProfile(string srcProfileName)
        {
            for (int i = 0; i < 3; i++) {
                Log.Information(@"Pretending to transfer settings from old profile...");
                System.Threading.Thread.Sleep(1000);
            }
            return ProfileResults.Success;
        }

        /// <summary>
        /// Always true, so callers treat the step as finished for any address and profile.
        /// </summary>
        public bool IsMSEMSDone(string emailAddress, string profileName)
        {
            return true;
        }

        public ProfileResults PostProcessProfileSignatures(string srcProfileName)
        {
            return ProfileResults.Success;
        }
    }
}
