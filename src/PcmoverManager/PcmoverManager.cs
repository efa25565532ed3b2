/*
 * Single service instance that reports its version and load state and lets a client end its host.
 * The state moves from Unloaded to Loaded when the host opens, and to Unloading on stop or Exit;
 * Exit then signals ExitEvent for the host process.
 */
using System;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading;
using Elretra.Pcmover.Contracts;
using Elretra.Pcmover.LoadContracts;
using Elretra.PcmoverService.Infrastructure;
using Elretra.Service.Infrastructure;

namespace Elretra.Pcmover.Service
{
    /// <summary>
    /// The Pcmover service: answers the query, monitor and control contracts of PcmoverEndpoint.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class PcmoverManager : IPcmoverQuery, IPcmoverMonitor, IPcmoverControl, IServiceManager
    {
        /// <summary>
        /// Stays Unloaded when the host could not be opened.
        /// </summary>
        LoadState _state = LoadState.Unloaded;

        public ManualResetEvent ExitEvent { get; set; }
        public WindowsIdentity InvokerIdentity { get; set; }

        public ServiceHost CreateServiceHost()
        {
            var host = new PcmoverEndpoint().CreateServiceHost(this);
            if (host != null)
            {
                _state = LoadState.Loaded;
            }
            return host;
        }

        public void OnStop()
        {
            _state = LoadState.Unloading;
        }

        public Version GetVersion()
        {
            return GetType().Assembly.GetName().Version;
        }

        public LoadState GetState()
        {
            return _state;
        }

        public void Exit()
        {
            OnStop();
            // ExitEvent may be unset, in which case Exit only changes the state.
            ExitEvent?.Set();
        }
    }
}
