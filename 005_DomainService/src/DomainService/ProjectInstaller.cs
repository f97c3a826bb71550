using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace DomainService
{
    /// <summary>
    /// Installs the agent as the Windows service TechIDAgent (ManagedInstallerClass.InstallHelper in
    /// Program.InstallMe and UninstallMe).
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            Installers.Add(new ServiceInstaller
            {
                ServiceName = "TechIDAgent",
                DisplayName = "TechIDAgent",
                StartType = ServiceStartMode.Automatic,
            });
        }
    }
}
