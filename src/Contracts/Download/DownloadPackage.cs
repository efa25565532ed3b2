using System.Runtime.Serialization;

namespace Elretra.Download.Contracts
{
    /// <summary>
    /// A package moves from NotStarted to Downloading, then to Downloaded, Cancelled or Failed;
    /// only a Downloaded package becomes Processed.
    /// </summary>
    public enum DownloadStatus
    {
        NotStarted,
        Downloading,
        Downloaded,
        Cancelled,
        Failed,
        Processed
    }

    /// <summary>
    /// A package of the download queue: an installer downloaded from Url and then run.
    /// </summary>
    [DataContract]
    public class DownloadPackage
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Url { get; set; }

        /// <summary>
        /// Processing this package needs a restart before the rest of the queue.
        /// </summary>
        [DataMember]
        public bool RebootRequired { get; set; }

        /// <summary>
        /// DownloadManager sets this. A package that is not Downloading can be started again.
        /// </summary>
        [DataMember]
        public DownloadStatus Status { get; set; }
    }
}
