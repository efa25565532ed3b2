/*
 * Checks the Pcmover service in process by opening its host, then calling its query, monitor and
 * control contracts through plain channels on the endpoint's first binding. Test parallelization
 * is turned off for the assembly, so tests that open hosts at the same endpoint addresses run one
 * at a time.
 */
using System.ServiceModel;
using System.Threading;
using Elretra.Pcmover.Contracts;
using Elretra.Pcmover.LoadContracts;
using Elretra.Pcmover.Service;
using Elretra.PcmoverService.Infrastructure;
using Elretra.Tools.Helpers.Wcf;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PcmoverManagerTests
{
    /// <summary>
    /// Looks the address up by contract type, so T must be a contract the endpoint supports, or the
    /// dictionary lookup throws.
    /// </summary>
    public static T Channel<T>(StandardBindingsEndpoint endpoint)
    {
        return ChannelFactory<T>.CreateChannel(endpoint.BindingFactories[0], endpoint.GetAddress(typeof(T)));
    }

    [Fact]
    public void AnswersQueryMonitorAndControlOverPcmoverEndpoint()
    {
        var manager = new PcmoverManager { ExitEvent = new ManualResetEvent(false) };
        var host = manager.CreateServiceHost();
        try
        {
            var endpoint = new PcmoverEndpoint();
            var monitor = Channel<IPcmoverMonitor>(endpoint);
            Assert.Equal(typeof(PcmoverManager).Assembly.GetName().Version, Channel<IPcmoverQuery>(endpoint).GetVersion());
            Assert.Equal(LoadState.Loaded, monitor.GetState());
            Channel<IPcmoverControl>(endpoint).Exit();
            Assert.True(manager.ExitEvent.WaitOne(10000));
            // Exit has moved the state to Unloading and set ExitEvent, but the host is still open,
            // so the monitor still answers.
            Assert.Equal(LoadState.Unloading, monitor.GetState());
        }
        finally
        {
            host.Close();
        }
    }
}
