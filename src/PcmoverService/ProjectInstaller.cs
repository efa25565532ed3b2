/*
 * Registers the service to run under the LocalSystem account, using the same service name that
 * PcmoverWindowsService sets, so both names must stay identical.
 */
using System.ComponentModel;
using System.ServiceProcess;
using System.Configuration.Install;

namespace Elretra.Pcmover.Hosts.Service
{
  [RunInstaller(true)]
  public class ProjectInstaller : Installer
  {
    private ServiceProcessInstaller process;
    private ServiceInstaller service;

    public ProjectInstaller()
    {
      process = new ServiceProcessInstaller();
      process.Account = ServiceAccount.LocalSystem;
      service = new ServiceInstaller();
      service.ServiceName = "PcmoverService";
      Installers.Add(process);
      Installers.Add(service);
    }
  }
}
