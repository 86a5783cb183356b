/*
 * Registers the remote agent as a Windows service when installer tooling runs this assembly; the
 * constructor pairs a service installer, named from RemoteAgentConstants, with a process installer
 * that sets the account.
 */
using System.ComponentModel;
using System.Configuration.Install;
namespace JetBrains.Profiler.Agent.Remote.WebServer
{
  [RunInstaller(true)]
  public class RemoteInstaller : Installer
  {
    public RemoteInstaller()
    {
      var spi = new System.ServiceProcess.ServiceProcessInstaller();
      var sci = new System.ServiceProcess.ServiceInstaller();
    
// Service will run under the account of the local system.
      spi.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
      // Manual start means the service is not started at boot and must be started explicitly.
      sci.StartType = System.ServiceProcess.ServiceStartMode.Manual;
      sci.ServiceName = RemoteAgentConstants.ServiceName;
      sci.DisplayName = RemoteAgentConstants.ServiceDisplayName;
      Installers.Add(sci);
      Installers.Add(spi);
    }
  }
}
