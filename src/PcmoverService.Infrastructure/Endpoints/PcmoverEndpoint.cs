/*
 * Sets up the "PcmoverService" endpoint with query, monitor and control contracts under matching
 * names, setting no contract type and leaving binding timeouts unchanged.
 */
using Elretra.Pcmover.Contracts;
using Elretra.Tools.Helpers.Wcf;

namespace Elretra.PcmoverService.Infrastructure
{
    public class PcmoverEndpoint : StandardBindingsEndpoint
    {
        public PcmoverEndpoint()
        {
            BaseName = "PcmoverService";
            AddSupportedContract(typeof(IPcmoverQuery), "query");
            AddSupportedContract(typeof(IPcmoverMonitor), "monitor");
            AddSupportedContract(typeof(IPcmoverControl), "control");
        }
    }
}
