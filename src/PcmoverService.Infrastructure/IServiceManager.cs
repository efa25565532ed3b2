using System.Security.Principal;
using System.ServiceModel;
using System.Threading;

namespace Elretra.Service.Infrastructure
{
    /// <summary>
    /// A manager that a host process loads and that hosts its own WCF service.
    /// </summary>
    public interface IServiceManager
    {
        /// <summary>
        /// Set by the manager when its host process should end.
        /// </summary>
        ManualResetEvent ExitEvent { get; set; }
        /// <summary>
        /// The caller the host impersonates, or null when there is none.
        /// </summary>
        WindowsIdentity InvokerIdentity { get; set; }
        /// <summary>
        /// Opens the service host of the manager, or returns null when it can't.
        /// </summary>
        ServiceHost CreateServiceHost();
        /// <summary>
        /// The host calls this before closing the service host.
        /// </summary>
        void OnStop();
    }
}
