using System;
using System.Management;
using System.Security.Cryptography;
using System.ServiceProcess;

namespace OutlookAgentLib
{
    /// <summary>
    /// Stages can be combined to track which steps were run or completed. Unknown is 0, so it means
    /// no stage.
    /// </summary>
    [Flags]
    public enum ConfigurationStages
    {
        Unknown,
        Outlook = 1 << 0,
        ProcessOutlookSignatures = 1 << 1,
        OneDrive = 1 << 2,
        Teams = 1 << 3,
        Complete = 1 << 4,
        SendResults = 1 << 5,
        License = 1 << 6,
        ProcessOutlookPSTs = 1 << 7,
        PreProcessing = 1 << 8,
        PostProcessing = 1 << 9,
        FixProfile = 1 << 10,
    }
}
