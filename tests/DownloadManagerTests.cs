/*
 * Tests the download service end to end through its WCF client, with the service host opened in
 * this process and closed in finally. One test drives a data file of two local executables through
 * listing, downloading, processing and the pending reboot. The other cancels a download from a
 * server that accepts the connection but never answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Threading;
using Elretra.Download.Contracts;
using Elretra.Download.Proxies;
using Elretra.Download.Service;
using Elretra.PcmoverService.Infrastructure;
using Xunit;

public class DownloadManagerTests
{
    /// <summary>
    /// The test output folder, which is also the in-process service's base directory, so data files
    /// under it pass SetDataFile's folder check.
    /// </summary>
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

    public static DownloadManagerClient Client()
    {
        var endpoint = new DownloadManagerEndpoint();
        return new DownloadManagerClient(new InstanceContext(new object()), endpoint.BindingFactories[0], endpoint.GetAddress(endpoint.ContractType));
    }

    /// <summary>
    /// Writes the packages into a new random subfolder of Bin, so each test gets its own download
    /// folder.
    /// </summary>
    static string WriteDataFile(params DownloadPackage[] packages)
    {
        string folder = Path.Combine(Bin, Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        string dataFile = Path.Combine(folder, "packages.xml");
        using (var stream = File.Create(dataFile))
        {
            new DataContractSerializer(typeof(List<DownloadPackage>)).WriteObject(stream, packages.ToList());
        }
        return dataFile;
    }

    static void WaitFor(Func<bool> condition)
    {
        // Polls every 100 ms for up to 300 tries, about 30 seconds, then asserts the condition
        // once more so a timeout fails the test.
        for (int i = 0; i < 300 && !condition(); i++)
        {
            Thread.Sleep(100);
        }
        Assert.True(condition());
    }

    [Fact]
    public void ListsDownloadsProcessesAndRebootsThroughTheClient()
    {
        // Both Urls are file URIs of files in Bin, so the downloads copy local files; only the
        // first needs a reboot.
        string dataFile = WriteDataFile(
            new DownloadPackage { Id = "service", Url = new Uri(Path.Combine(Bin, "PcmoverService.exe")).AbsoluteUri, RebootRequired = true },
            new DownloadPackage { Id = "host", Url = new Uri(Path.Combine(Bin, "Elretra.Pcmover.Hosts.ExternalProcess.exe")).AbsoluteUri });
        string shutdownRecord = Path.Combine(Path.GetTempPath(), "shutdown.args");
        // Removed first so that its presence later shows a reboot command ran.
        File.Delete(shutdownRecord);
        // Puts the stubs folder ahead of PATH so the shutdown that PerformPendingReboot starts is
        // looked up there; the test expects it to write its arguments to shutdownRecord.
        Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(Bin, "..", "stubs")) + ":" + Environment.GetEnvironmentVariable("PATH"));

        var host = new DownloadManager().CreateServiceHost();
        try
        {
            var client = Client();
            Assert.Equal(typeof(DownloadManager).Assembly.GetName().Version, client.GetVersion());
            // A copy of a valid data file outside Bin must be refused, and the refused call must
            // leave the queue empty.
            string outside = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            File.Copy(dataFile, outside);
            Assert.Throws<FaultException>(() => client.SetDataFile(outside));
            Assert.Empty(client.GetDownloadPackages());
            client.SetDataFile(dataFile);
            Assert.Equal(new[] { DownloadStatus.NotStarted, DownloadStatus.NotStarted }, client.GetDownloadPackages().Select(p => p.Status).ToArray());

            // Index 2 is past the end of the two-package queue.
            Assert.True(client.StartDownload(0));
            Assert.True(client.StartDownload(1));
            Assert.False(client.StartDownload(2));
            WaitFor(() => client.GetDownloadPackages().All(p => p.Status == DownloadStatus.Downloaded));
            // Downloaded files land beside the data file under the file name from their Url.
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(dataFile), "PcmoverService.exe")));

            // No reboot is pending yet, so no shutdown command runs.
            client.PerformPendingReboot();
            Assert.False(File.Exists(shutdownRecord));
            client.ProcessAll();
            // The first package needs a reboot, so ProcessAll stops after it and the second stays
            // Downloaded, which makes WillRunAfterReboot true.
            Assert.Equal(new[] { DownloadStatus.Processed, DownloadStatus.Downloaded }, client.GetDownloadPackages().Select(p => p.Status).ToArray());
            Assert.True(client.WillRunAfterReboot());
            client.PerformPendingReboot();
            Assert.Equal("/r /t 0", File.ReadAllText(shutdownRecord).Trim());
        }
        finally
        {
            host.Close();
        }
    }

    [Fact]
    public void CancelsTheDownloadOfAPackageById()
    {
        // Port 0 picks a free port; the listener accepts connections but never replies, so the
        // download stays in progress until cancelled.
        var silentServer = new TcpListener(IPAddress.Loopback, 0);
        silentServer.Start();
        string dataFile = WriteDataFile(new DownloadPackage { Id = "silent", Url = "http://localhost:" + ((IPEndPoint)silentServer.LocalEndpoint).Port + "/setup.exe" });

        var host = new DownloadManager().CreateServiceHost();
        try
        {
            var client = Client();
            client.SetDataFile(dataFile);
            Assert.True(client.StartDownload(0));
            // A second start of a package that is still downloading is refused.
            Assert.False(client.StartDownload(0));
            client.CancelPackage("unknown");
            // Cancelling an unknown Id leaves the real download running.
            Assert.Equal(DownloadStatus.Downloading, client.GetDownloadPackages()[0].Status);
            client.CancelPackage("silent");
            WaitFor(() => client.GetDownloadPackages()[0].Status == DownloadStatus.Cancelled);
        }
        finally
        {
            host.Close();
            silentServer.Stop();
        }
    }
}
