/*
 * Contract through which a client reads the load state of the Pcmover service.
 */
using System.ServiceModel;
using Elretra.Pcmover.LoadContracts;

namespace Elretra.Pcmover.Contracts
{
    [ServiceContract(Namespace = ContractConstants.Namespace)]
    public interface IPcmoverMonitor
    {
        [OperationContract]
        LoadState GetState();
    }
}
