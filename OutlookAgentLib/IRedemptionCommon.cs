/*
 * Profile generation, account naming and PST transfer, each returning a ProfileResults value.
 */
using System.ServiceProcess;

namespace OutlookAgentLib
{
    public interface IRedemptionCommon
    {
        ProfileResults DoProfileGeneration(ProgramArguments pa);
        ProfileResults SetProfileAccountName(string profileName, string accountName);
        ProfileResults TransferPSTsFromOldProfile(ProgramArguments pa);
    }
}
