/*
 * Runs the external host program and the service program and checks that both services come up,
 * answer, and go away when told to. The external host runs as a separate mono process or in a new
 * AppDomain of this process. Readiness is seen by polling the Pcmover query endpoint or through a
 * named event the host sets; shutdown comes from a control Exit, a stop event or a TERM signal.
 */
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
    /// <summary>
    /// The log file the tests read after the host ends, to check what it wrote.
    /// </summary>
    static readonly string Log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Elretra", "PCmover", "ProcessAssembly.log");
    static readonly string ExternalHost = Path.Combine(Bin, "Elretra.Pcmover.Hosts.ExternalProcess.exe");

    static int RunExternalHostInThisProcess(params string[] args)
    {
        // not unloaded: Mono now and then crashes unloading a domain whose WCF threads still run
        return AppDomain.CreateDomain("ExternalProcess", null, new AppDomainSetup { ApplicationBase = Bin }).ExecuteAssembly(ExternalHost, args);
    }

    static IPcmoverMonitor Monitor()
    {
        return PcmoverManagerTests.Channel<IPcmoverMonitor>(new PcmoverEndpoint());
    }

    static Version WaitForPcmoverService()
    {
        // Retries only EndpointNotFoundException, every 200 ms for up to 100 tries, about 20
        // seconds; null means the service never answered.
        for (int i = 0; i < 100; i++)
        {
            try
            {
                return PcmoverManagerTests.Channel<IPcmoverQuery>(new PcmoverEndpoint()).GetVersion();
            }
            catch (EndpointNotFoundException)
            {
                Thread.Sleep(200);
            }
        }
        return null;
    }

    [Fact]
    public void ExternalHostImpersonatesTheCallerAndEndsAfterExit()
    {
        File.Delete(Log);
        // Passes Bin, two empty arguments, this process's Id and one more number; the log is
        // expected to show the caller identity as nobody.
        using (var host = Process.Start("mono", ExternalHost + " " + Bin + " \"\" \"\" " + Process.GetCurrentProcess().Id + " 65534"))
        {
            Assert.NotNull(WaitForPcmoverService());
            Assert.NotNull(DownloadManagerTests.Client().GetVersion());
            // Exit is one way, so the call returns before the host ends; the test then waits up to
            // 30 seconds for exit code 0.
            PcmoverManagerTests.Channel<IPcmoverControl>(new PcmoverEndpoint()).Exit();
            Assert.True(host.WaitForExit(30000));
            Assert.Equal(0, host.ExitCode);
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
            // The host runs on a pool thread inside this process and gets the names of the stop
            // and notify events created above.
            var host = Task.Run(() => RunExternalHostInThisProcess(Bin, "PcmoverTestsStop", "PcmoverTestsNotify"));
            // The host sets the notify event once it is ready; the test allows a minute for that.
            Assert.True(notify.WaitOne(TimeSpan.FromMinutes(1)));
            Assert.Equal(LoadState.Loaded, Monitor().GetState());
            stop.Set();
            Assert.Equal(0, await host);
            // After the host returns, both the Pcmover and the download endpoints must refuse
            // calls.
            Assert.ThrowsAny<CommunicationException>(() => Monitor().GetState());
            Assert.ThrowsAny<CommunicationException>(() => DownloadManagerTests.Client().GetVersion());
        }
    }

    [Fact]
    public void ExternalHostEndsWithOneWithoutTheManagers()
    {
        File.Delete(Log);
        // Given the temp folder instead of Bin, the host can't start its services, so it exits
        // with 1 and logs the failure.
        using (var host = Process.Start("mono", ExternalHost + " " + Path.GetTempPath()))
        {
            host.WaitForExit();
            Assert.Equal(1, host.ExitCode);
        }
        Assert.Contains("Error starting service", File.ReadAllText(Log));
    }

    [Fact]
    public void WindowsServiceHostsBothServicesUntilTerminated()
    {
        string lockFile = Path.Combine(Path.GetTempPath(), "PcmoverService.lock");
        File.Delete(lockFile);
        // Runs PcmoverService.exe in the foreground under mono-service, with a fresh lock file and
        // Bin as its folder.
        using (var service = Process.Start("mono-service", "--no-daemon -l:" + lockFile + " -d:" + Bin + " PcmoverService.exe"))
        {
            Assert.NotNull(WaitForPcmoverService());
            Assert.Equal(LoadState.Loaded, Monitor().GetState());
            Assert.NotNull(DownloadManagerTests.Client().GetVersion());

            // A TERM signal must stop the service within 30 seconds and take its endpoints down.
            Process.Start("kill", "-TERM " + service.Id).WaitForExit();
            Assert.True(service.WaitForExit(30000));
            Assert.ThrowsAny<CommunicationException>(() => Monitor().GetState());
        }
    }
}
