using System.ServiceModel;
using Elretra.Pcmover.LoadContracts;

namespace Elretra.Pcmover.Contracts
{
    [ServiceContract(Namespace = ContractConstants.Namespace)]
    public interface IPcmoverControl
    {
        /// <summary>
        /// Unloads Pcmover and ends the process that hosts it
        /// </summary>
        [OperationContract]
        void Exit();
    }
}
