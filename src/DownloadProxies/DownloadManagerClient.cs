namespace Elretra.Download.Proxies
{
    using Elretra.Download.Contracts;
    using System;
    using System.Collections.ObjectModel;
    using System.ServiceModel;


    /// <summary>
    /// Client for the download manager WCF service.
    /// </summary>
    public class DownloadManagerClient : ClientBase<IDownloadManager>
    {
        /// <summary>
        /// Takes its endpoint from configuration. Each method passes straight to Channel, so
        /// service faults reach the caller as they are.
        /// </summary>
        public DownloadManagerClient()
        {
            
        }

        /// <summary>
        /// The tests use this constructor with an InstanceContext over a plain object and the
        /// binding and address of DownloadManagerEndpoint.
        /// </summary>
        public DownloadManagerClient(InstanceContext callbackInstance, System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress)
            : base(callbackInstance, binding, remoteAddress)
        {
            
        }
        
        public DownloadManagerClient(InstanceContext callbackInstance, string endpointConfigurationName)
            : base(callbackInstance, endpointConfigurationName)
        {
            
        }

        /// <summary>
        /// Gets the download task version.
        /// </summary>
        /// <returns></returns>
        public Version GetVersion()
        {
            return Channel.GetVersion();
        }
        /// <summary>
        /// Called to perform the pending reboot.
        /// </summary>
        public void PerformPendingReboot()
        {
             Channel.PerformPendingReboot();
        }


        /// <summary>
        /// Gets the download packages.
        /// </summary>
        /// <returns></returns>
        public ObservableCollection<DownloadPackage> GetDownloadPackages()
        {
            // The list comes back serialized, so this is a copy. Changing it does not reach the
            // service, and status must be read again to see progress.
            return Channel.GetDownloadPackages();
        }


        /// <summary>
        /// Called to start the needed downloads.
        /// </summary>
        /// <returns></returns>
        public bool StartDownload(int packageIndex)
        {
            // Returns once the download has started, not when it ends; poll GetDownloadPackages
            // for the outcome.
            return Channel.StartDownload(packageIndex);
        }


        /// <summary>
        /// Called to cancel the worker
        /// </summary>
        public void CancelPackage(string Id)
        {
            // An Id with no download started is ignored.
            Channel.CancelPackage(Id);
        }

        /// <summary>
        /// Called to process the downloaded packages.
        /// </summary>
        public void ProcessAll()
        {
            Channel.ProcessAll();
        }

        /// <summary>
        /// Called to set the download data file.
        /// </summary>
        /// <param name="DataFile"></param>
        public void SetDataFile(string DataFile)
        {
            // DataFile is a path on the service's machine. It must lie under the service's folder,
            // or a FaultException comes back.
            Channel.SetDataFile(DataFile);
        }

        /// <summary>
        /// Returns true if queue will run after reboot
        /// </summary>
        /// <returns></returns>
        public bool WillRunAfterReboot()
        {
            return Channel.WillRunAfterReboot();
        }
    }
}
