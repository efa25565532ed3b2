using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Elretra.Tools.Helpers.Wcf
{
    /// <summary>
    /// The addresses and bindings of a service on localhost: each supported contract under
    /// http://localhost:Port/BaseName/name, on each of the binding factories.
    /// </summary>
    public class StandardBindingsEndpoint
    {
        public const int Port = 8733;

        public string BaseName { get; protected set; }
        public Type ContractType { get; protected set; }
        /// <summary>
        /// One basic HTTP binding unless a subclass adds more; every binding becomes an endpoint
        /// for each contract.
        /// </summary>
        public List<Binding> BindingFactories { get; } = new List<Binding> { new BasicHttpBinding() };

        readonly Dictionary<Type, string> _supportedContracts = new Dictionary<Type, string>();

        protected void AddSupportedContract(Type contractType, string name)
        {
            // Throws when the same contract type is added twice.
            _supportedContracts.Add(contractType, name);
        }

        public EndpointAddress GetAddress(Type contractType)
        {
            // Throws KeyNotFoundException for a contract that was not added.
            return new EndpointAddress(BaseAddress + _supportedContracts[contractType]);
        }

        string BaseAddress => "http://localhost:" + Port + "/" + BaseName + "/";

        /// <summary>
        /// Opens a host of the single service instance on every supported contract, or returns null when it can't.
        /// </summary>
        public ServiceHost CreateServiceHost(object singletonInstance)
        {
            var host = new ServiceHost(singletonInstance, new Uri(BaseAddress));
            try
            {
                foreach (var contract in _supportedContracts)
                {
                    foreach (var binding in BindingFactories)
                    {
                        // a copy for each endpoint: Mono opens one listener for each binding instance
                        host.AddServiceEndpoint(contract.Key, new CustomBinding(binding), contract.Value);
                    }
                }
                // Open claims the port. Any failure to open returns null instead of throwing.
                host.Open();
                return host;
            }
            catch (Exception)
            {
                // Abort rather than Close, because the host may already be Faulted.
                host.Abort();
                return null;
            }
        }
    }
}
