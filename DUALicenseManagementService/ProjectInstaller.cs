/*
 * Lets install tools register the service to run as LocalService under its shared name and
 * description.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace DUALicenseManagementService
{
    [RunInstaller(true)]

    public partial class ProjectInstaller : System.Configuration.Install.Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
