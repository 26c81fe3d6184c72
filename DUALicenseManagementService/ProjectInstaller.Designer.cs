namespace DUALicenseManagementService
{
    partial class ProjectInstaller
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.DUAServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            System.ServiceProcess.ServiceInstaller DUAServiceInstaller = new System.ServiceProcess.ServiceInstaller();
            this.DUAServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalService;
            this.DUAServiceProcessInstaller.Password = null;
            this.DUAServiceProcessInstaller.Username = null;
            DUAServiceInstaller.Description = DUA_LMS.DUAServiceDescription;
            DUAServiceInstaller.DisplayName = DUA_LMS.DUAServiceName;
            DUAServiceInstaller.ServiceName = DUA_LMS.DUAServiceName;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.DUAServiceProcessInstaller,
            DUAServiceInstaller});

        }

        private System.ServiceProcess.ServiceProcessInstaller DUAServiceProcessInstaller;
    }
}
