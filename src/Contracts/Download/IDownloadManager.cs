/*
 * Service contract of the download manager: load a data file, list its packages, start or cancel
 * their downloads, run the downloaded installers and handle a pending reboot.
 */
using System;
using System.Collections.ObjectModel;
using System.ServiceModel;

namespace Elretra.Download.Contracts
{
    /// <summary>
    /// Defines the interface to the download manager service.
    /// </summary>
    [ServiceContract]
    public interface IDownloadManager
    {
        [OperationContract]
        Version GetVersion();

        [OperationContract]
        void PerformPendingReboot();

        [OperationContract]
        ObservableCollection<DownloadPackage> GetDownloadPackages();

        /// <summary>
        /// Takes a position in the list that GetDownloadPackages returns, while CancelPackage takes
        /// a package Id.
        /// </summary>
        [OperationContract]
        bool StartDownload(int packageIndex);

        [OperationContract]
        void CancelPackage(string Id);

        [OperationContract]
        void ProcessAll();

        [OperationContract]
        void SetDataFile(string DataFile);

        [OperationContract]
        bool WillRunAfterReboot();
    }
}
