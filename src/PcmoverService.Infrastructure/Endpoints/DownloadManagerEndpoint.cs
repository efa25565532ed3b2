/*
 * Sets up the "LlDownload" endpoint, exposing the download manager contract under "manager" and
 * also making it the endpoint's contract type.
 */
using System;
using Elretra.Download.Contracts;
using Elretra.Tools.Helpers.Wcf;

namespace Elretra.PcmoverService.Infrastructure
{
    public class DownloadManagerEndpoint : StandardBindingsEndpoint
    {
        public DownloadManagerEndpoint()
        {
            BaseName = "LlDownload";
            AddSupportedContract(typeof(IDownloadManager), "manager");
            ContractType = typeof(IDownloadManager);

            var longTimeout = TimeSpan.FromMinutes(20);

            // Every binding factory gets the same twenty-minute send and receive timeout.
            foreach (var bindingFactory in BindingFactories)
            {
                bindingFactory.SendTimeout = longTimeout;
                bindingFactory.ReceiveTimeout = longTimeout;
            }
        }
    }
}
