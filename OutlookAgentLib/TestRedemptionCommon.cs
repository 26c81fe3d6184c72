/*
 * Test double in which profile generation, account naming and PST transfer all report success at
 * once without doing any work.
 */
namespace OutlookAgentLib
{
    public class TestRedemptionCommon : IRedemptionCommon
    {
        /// <summary>
        /// The arguments are never read, so null is accepted.
        /// </summary>
        public ProfileResults DoProfileGeneration(ProgramArguments pa)
        {
            return ProfileResults.Success;
        }

        public ProfileResults SetProfileAccountName(string profileName, string accountName)
        {
            return ProfileResults.Success;
        }

        public ProfileResults TransferPSTsFromOldProfile(ProgramArguments pa)
        {
            return ProfileResults.Success;
        }
    };
}
