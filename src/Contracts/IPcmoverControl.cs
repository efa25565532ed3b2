using System.ServiceModel;
using Elretra.Pcmover.LoadContracts;

namespace Elretra.Pcmover.Contracts
{
    /// <summary>
    /// Exit also sets the host's exit event, so the host process returns 0.
    /// </summary>
    [ServiceContract(Namespace = ContractConstants.Namespace)]
    public interface IPcmoverControl
    {
        /// <summary>
        /// Unloads Pcmover and ends the process that hosts it; one way, so the reply does not race the end of the process
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void Exit();
    }
}
