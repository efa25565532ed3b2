using System;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Elretra.Pcmover.Contracts;
using Elretra.Pcmover.LoadContracts;
using Elretra.PcmoverService.Infrastructure;
using Xunit;

public class HostTests
{
    static readonly string Bin = DownloadManagerTests.Bin;
    static readonly string Log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Elretra", "PCmover", "ProcessAssembly.log");

    static int RunExternalHost(params string[] args)
    {
        var domain = AppDomain.CreateDomain("ExternalProcess", null, new AppDomainSetup { ApplicationBase = Bin });
        try
        {
            return domain.ExecuteAssembly(Path.Combine(Bin, "Elretra.Pcmover.Hosts.ExternalProcess.exe"), args);
        }
        finally
        {
            AppDomain.Unload(domain);
        }
    }

    static IPcmoverMonitor Monitor()
    {
        return PcmoverManagerTests.Channel<IPcmoverMonitor>(new PcmoverEndpoint());
    }

    [Fact]
    public async Task ExternalHostImpersonatesTheCallerAndEndsAfterExit()
    {
        File.Delete(Log);
        using (var notify = new EventWaitHandle(false, EventResetMode.ManualReset, "PcmoverTestsNotify"))
        {
            var host = Task.Run(() => RunExternalHost(Bin, "", "PcmoverTestsNotify", Process.GetCurrentProcess().Id.ToString(), "65534"));
            Assert.True(notify.WaitOne(TimeSpan.FromMinutes(1)));
            Assert.NotNull(DownloadManagerTests.Client().GetVersion());
            PcmoverManagerTests.Channel<IPcmoverControl>(new PcmoverEndpoint()).Exit();
            Assert.Equal(0, await host);
        }
        string log = File.ReadAllText(Log);
        Assert.Contains("Caller identity: nobody", log);
        Assert.Contains("Service started", log);
    }

    [Fact]
    public async Task ExternalHostStopsBothServicesOnTheStopEvent()
    {
        using (var stop = new EventWaitHandle(false, EventResetMode.ManualReset, "PcmoverTestsStop"))
        using (var notify = new EventWaitHandle(false, EventResetMode.ManualReset, "PcmoverTestsNotify"))
        {
            var host = Task.Run(() => RunExternalHost(Bin, "PcmoverTestsStop", "PcmoverTestsNotify"));
            Assert.True(notify.WaitOne(TimeSpan.FromMinutes(1)));
            Assert.Equal(LoadState.Loaded, Monitor().GetState());
            stop.Set();
            Assert.Equal(0, await host);
            Assert.ThrowsAny<CommunicationException>(() => Monitor().GetState());
            Assert.ThrowsAny<CommunicationException>(() => DownloadManagerTests.Client().GetVersion());
        }
    }

    [Fact]
    public void ExternalHostEndsWithOneWithoutTheManagers()
    {
        File.Delete(Log);
        Assert.Equal(1, RunExternalHost(Path.GetTempPath()));
        Assert.Contains("Error starting service", File.ReadAllText(Log));
    }

    [Fact]
    public void WindowsServiceHostsBothServicesUntilTerminated()
    {
        string lockFile = Path.Combine(Path.GetTempPath(), "PcmoverService.lock");
        File.Delete(lockFile);
        using (var service = Process.Start("mono-service", "--no-daemon -l:" + lockFile + " -d:" + Bin + " PcmoverService.exe"))
        {
            Version version = null;
            for (int i = 0; i < 100 && version == null; i++)
            {
                try
                {
                    version = PcmoverManagerTests.Channel<IPcmoverQuery>(new PcmoverEndpoint()).GetVersion();
                }
                catch (EndpointNotFoundException)
                {
                    Thread.Sleep(200);
                }
            }
            Assert.NotNull(version);
            Assert.Equal(LoadState.Loaded, Monitor().GetState());
            Assert.NotNull(DownloadManagerTests.Client().GetVersion());

            Process.Start("kill", "-TERM " + service.Id).WaitForExit();
            Assert.True(service.WaitForExit(30000));
            Assert.ThrowsAny<CommunicationException>(() => Monitor().GetState());
        }
    }
}
