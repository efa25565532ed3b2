namespace Elretra.Pcmover.LoadContracts
{
    /// <summary>
    /// Namespace is used by the service contract; changing it changes the SOAP contract existing
    /// clients expect.
    /// </summary>
    public class ContractConstants
    {
        /// <summary>
        /// Default namespace uri for Pcmover SOAP services.
        /// </summary>
        public const string Namespace = "http://vendor.example/services/pcmoverloadcontracts";
        /// <summary>
        /// Constant with name of load service
        /// </summary>
        public const string LoadContractName = "load";
    }
}
