/*
 * Starts the service process through ServiceBase.Run; log4net is configured from the application
 * config.
 */
using System.ServiceProcess;

[assembly: log4net.Config.XmlConfigurator]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]

namespace ActiveDirectoryToolkitService
{
    internal static class Program
    {
        private static void Main()
        {
            ServiceBase.Run(new ActiveDirectoryToolkitService());
        }
    }
}
