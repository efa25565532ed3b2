using System.ServiceModel;

namespace Elretra.Pcmover.LoadContracts
{
    /// <summary>
    /// Defines the interface to the Pcmover services in the load package.
    /// </summary>
    [ServiceContract(Namespace = ContractConstants.Namespace)]
    public interface IPcmoverLoad
    {
        /// <summary>
        /// Reports the current LoadState, which callers can check before calling Load, LoadFrom or
        /// Unload.
        /// </summary>
        [OperationContract]
        LoadState GetState();

        /// <summary>
        /// Loads Pcmover
        /// </summary>
        [OperationContract]
        LoadResult Load();

        /// <summary>
        /// Loads Pcmover from the specified path
        /// </summary>
        [OperationContract]
        LoadResult LoadFrom(string path);

        /// <summary>
        /// Unloads Pcmover
        /// </summary>
        [OperationContract]
        LoadResult Unload();

        /// <summary>
        /// Returns the WindowsVersion and Age held in PcmoverMachineInfo.
        /// </summary>
        [OperationContract]
        PcmoverMachineInfo GetMachineInfo();
    }
}
