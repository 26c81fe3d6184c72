using System;
using System.Management;
using System.Security.Cryptography;
using System.ServiceProcess;

namespace OutlookAgentLib
{
    /// <summary>
    /// Stages can be combined to track which steps were run or completed. ParseArgs is 0, so it means
    /// no stage.
    /// </summary>
    [Flags]
    public enum ConfigurationStages
    {
        ParseArgs,
        OutlookProfile = 1 << 0,
        ProcessOutlookSignatures = 1 << 1,
        ODBProfile = 1 << 2,
        TeamsProfile = 1 << 3,
        Complete = 1 << 4,
        Completed = 1 << 5,
        LicenseCleanup = 1 << 6,
        OutlookPostProcessing = 1 << 7,
        PreProcessingScript = 1 << 8,
        PostProcessingScript = 1 << 9,
        FixProfile = 1 << 10,
    }
}
