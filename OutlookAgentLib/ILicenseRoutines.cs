namespace OutlookAgentLib
{
    /// <summary>
    /// Interface: Methods for performing license-related cleanup.
    /// </summary>
    public interface ILicenseRoutines
    {
        /// <summary>
        /// Cleanup methods report their outcome as an OperationResult instead of throwing.
        /// </summary>
        OperationResult RunMSLicenseCleanup();
        OperationResult WorkplaceJoinedCredentialsCleanUp();
    }
}
