using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace ActiveDirectoryToolkitService
{
    /// <summary>
    /// Registers the service under the name that the installer's custom actions stop and start.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            Installers.Add(new ServiceInstaller { ServiceName = ADReportingLib.Config.GlobalConfig.ServiceNameShort, StartType = ServiceStartMode.Automatic });
        }
    }
}
