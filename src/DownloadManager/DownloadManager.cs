/*
 * Keeps a queue of packages read from a data file, downloads each package's Url into the data
 * file's folder, then runs the downloaded files one by one as installers, all in one shared
 * service instance. SetDataFile must come before StartDownload and ProcessAll, because both build
 * file paths from the folder it records. WebClient completion callbacks set each package's Status.
 * ProcessAll stops after a package that needs a reboot, and the reboot methods read the flag it
 * leaves.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading;
using Elretra.Download.Contracts;
using Elretra.PcmoverService.Infrastructure;
using Elretra.Service.Infrastructure;

namespace Elretra.Download.Service
{
    /// <summary>
    /// The download service: downloads the packages of a data file beside it and runs them as installers, in queue order.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class DownloadManager : IDownloadManager, IServiceManager
    {
        /// <summary>
        /// Replaced as a whole by SetDataFile and empty until then, so GetDownloadPackages returns
        /// an empty list before a data file is loaded.
        /// </summary>
        ObservableCollection<DownloadPackage> _packages = new ObservableCollection<DownloadPackage>();
        /// <summary>
        /// One WebClient per package Id; a restarted download replaces its entry and entries are
        /// never removed, so OnStop calls CancelAsync on every client ever started.
        /// </summary>
        readonly Dictionary<string, WebClient> _workers = new Dictionary<string, WebClient>();
        string _folder;
        /// <summary>
        /// Set by ProcessAll once a package with RebootRequired has run, and never reset within
        /// this class.
        /// </summary>
        bool _rebootPending;

        public ManualResetEvent ExitEvent { get; set; }
        public WindowsIdentity InvokerIdentity { get; set; }

        public ServiceHost CreateServiceHost()
        {
            return new DownloadManagerEndpoint().CreateServiceHost(this);
        }

        public void OnStop()
        {
            foreach (var worker in _workers.Values)
            {
                worker.CancelAsync();
            }
        }

        public Version GetVersion()
        {
            return GetType().Assembly.GetName().Version;
        }

        public void SetDataFile(string DataFile)
        {
            // the data file chooses the installers that run with the service's rights, so it must lie in the service's own folder
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // Compares the resolved full path, so a relative path or one with .. segments is
            // checked where it really points; case is ignored.
            if (!Path.GetFullPath(DataFile).StartsWith(folder, StringComparison.OrdinalIgnoreCase))
            {
                throw new FaultException(DataFile + " is not in " + folder);
            }
            using (var stream = File.OpenRead(DataFile))
            {
                _packages = (ObservableCollection<DownloadPackage>)new DataContractSerializer(typeof(ObservableCollection<DownloadPackage>)).ReadObject(stream);
            }
            // Set only after the file has been read, so a file that fails to open or parse leaves
            // the previous queue and folder in place.
            _folder = Path.GetDirectoryName(Path.GetFullPath(DataFile));
        }

        public ObservableCollection<DownloadPackage> GetDownloadPackages()
        {
            return _packages;
        }

        public bool StartDownload(int packageIndex)
        {
            // Rejects an index outside 0..Count-1 and a package already downloading; any other
            // status, even Downloaded or Processed, lets the package be fetched again.
            if (packageIndex < 0 || packageIndex >= _packages.Count || _packages[packageIndex].Status == DownloadStatus.Downloading)
            {
                return false;
            }
            var package = _packages[packageIndex];
            var worker = new WebClient();
            // Runs when the transfer ends: cancellation wins over an error, and only a clean
            // finish gives Downloaded.
            worker.DownloadFileCompleted += (sender, e) =>
                package.Status = e.Cancelled ? DownloadStatus.Cancelled : e.Error != null ? DownloadStatus.Failed : DownloadStatus.Downloaded;
            // Stored before the transfer starts so CancelPackage can find it by Id at once.
            _workers[package.Id] = worker;
            package.Status = DownloadStatus.Downloading;
            worker.DownloadFileAsync(new Uri(package.Url), PackageFile(package));
            return true;
        }

        public void CancelPackage(string Id)
        {
            // An Id with no started download is ignored.
            if (_workers.TryGetValue(Id, out var worker))
            {
                worker.CancelAsync();
            }
        }

        public void ProcessAll()
        {
            // Only Downloaded packages run, in queue order, and each installer must exit before
            // the next starts, so this call blocks until then.
            foreach (var package in _packages.Where(p => p.Status == DownloadStatus.Downloaded))
            {
                using (var installer = Process.Start(PackageFile(package)))
                {
                    installer.WaitForExit();
                }
                package.Status = DownloadStatus.Processed;
                // Example: with A (RebootRequired) and B both Downloaded, A runs and becomes
                // Processed, the loop stops, and B stays Downloaded until ProcessAll is called
                // again.
                if (package.RebootRequired)
                {
                    // the rest of the queue runs after the reboot
                    _rebootPending = true;
                    return;
                }
            }
        }

        public bool WillRunAfterReboot()
        {
            // True only when a reboot is pending and at least one downloaded package is still
            // waiting to run.
            return _rebootPending && _packages.Any(p => p.Status == DownloadStatus.Downloaded);
        }

        public void PerformPendingReboot()
        {
            if (_rebootPending)
            {
                // Starts shutdown directly from PATH asking for an immediate restart, and waits
                // for the command to return.
                Process.Start(new ProcessStartInfo("shutdown", "/r /t 0") { UseShellExecute = false }).WaitForExit();
            }
        }

        string PackageFile(DownloadPackage package)
        {
            // Keeps only the last segment of the Url's path, so a Url ending in /files/setup.exe
            // gives setup.exe in the data file's folder.
            return Path.Combine(_folder, Path.GetFileName(new Uri(package.Url).LocalPath));
        }
    }
}
