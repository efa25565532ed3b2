/*
 * Hosts two service hosts inside a Windows service, one built by PcmoverManager and one by
 * DownloadManager. OnStart builds them on a background task, logging how long the first took; the
 * download host is created only after the first succeeds, and the first is closed if the second
 * comes back null. OnStop lets the manager instance react before the hosts close. Main points the
 * current directory at the executable's folder before running.
 */
using System;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading.Tasks;
using Elretra.Download.Service;
using Elretra.Pcmover.Service;

namespace Elretra.Pcmover.Hosts.Service
{
  class PcmoverWindowsService : ServiceBase
  {
    public ServiceHost pcmoverServiceHost;
    public ServiceHost downloadServiceHost;

    public PcmoverWindowsService()
    {
      this.ServiceName = "PcmoverService";      
    }

    protected override void OnStart(string[] args)
    {
      // starting a pcmover instance can take a long time,
      // so execute this asynchronously on a background thread and don't block the service start up
      
      OnStop();
      // Calling OnStop just before this clears any hosts left from an earlier start. The task is
      // started without being awaited, so OnStart returns at once.
      new System.Threading.Tasks.Task(() =>
      {
        try
        {
          var stopwatch = System.Diagnostics.Stopwatch.StartNew();
          var pcmoverManager = new PcmoverManager();
          this.pcmoverServiceHost = pcmoverManager.CreateServiceHost();
          stopwatch.Stop();
          EventLog.WriteEntry("PCmoverService startup time(ms): " + stopwatch.ElapsedMilliseconds.ToString());
          if (this.pcmoverServiceHost != null)
          {
            var downloadManager = new DownloadManager();
            this.downloadServiceHost = downloadManager.CreateServiceHost();
            if (this.downloadServiceHost == null)
            {   // didn't create download service, so close PcmoverService
              this.pcmoverServiceHost.Close();
              this.pcmoverServiceHost = null;
            }
          }
        }
        catch (Exception exception)
        {
    	    EventLog.WriteEntry("Exception starting PCmoverService: " + exception.ToString());
          // Asks the service to stop, which runs OnStop and closes any host already opened.
          this.Stop();
        }
      }).Start();
    }

    protected override void OnStop()
    {
      if (this.pcmoverServiceHost != null)
      {
        // The cast assumes the host was built around a PcmoverManager instance.
        if (this.pcmoverServiceHost.SingletonInstance != null)
          ((PcmoverManager)this.pcmoverServiceHost.SingletonInstance).OnStop();
        
        this.pcmoverServiceHost.Close();
        this.pcmoverServiceHost = null;
      }
      if (this.downloadServiceHost != null)
      {
        this.downloadServiceHost.Close();
        this.downloadServiceHost = null;
      }
    }
    public static void Main()
    {
      // Makes relative paths resolve beside the executable rather than in the process's default
      // working directory.
      Environment.CurrentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
      ServiceBase.Run(new PcmoverWindowsService());
    }
  }
}
