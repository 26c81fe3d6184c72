namespace DUALicenseManagementService
{
   /// <summary>
   /// Execution mode from the Mode: argument; Service when none is given.
   /// </summary>
   public enum AgentMode
   {
      Service,
      Console,
      Config,
      Install,
      InstallForce,
      Uninstall
   }
}
