/*
 * Starts a host process that loads two service-manager assemblies from a folder given on the
 * command line, opens a service host from each and then blocks until told to stop. Up to five
 * arguments can supply, in order, the folder, the name of an event that requests a stop, the name
 * of an event to signal once the hosts are running, and a caller's process id and token handle
 * value. With the token, assembly loading and manager creation run impersonating the caller. An
 * assembly-resolve handler and a recursive preload both look for missing dependencies in the same
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Security.Principal;
using Elretra.Service.Infrastructure;
using Elretra.Tools.Helpers;
using System.Diagnostics;
using Elretra.Tools.NativeMethods;

namespace Elretra.Pcmover.Hosts.ExternalProcess
{
	class ManagerProcessAssembly
	{
		static int Main(string[] args)
		{
			ManagerProcessAssembly managerProcessAssembly = new ManagerProcessAssembly ();
			return managerProcessAssembly.Run (args);
		}
		ManagerProcessAssembly()
		{
			// This runs after the field initializers, so Ts already exists when logging is set up.
			Ts.InitLoggingFromAppData(@"Elretra\PCmover\ProcessAssembly.log");
		}
		int Run(string[] args)
		{
			Ts.TraceInformation("Starting service");
			EventWaitHandle notifyIsRunning = null;
			if (args.Length > 0)
            {
				_pcmoverFolder = args[0];
				if (args.Length > 1)
				{
					try
					{
						string eventWaitHandle = args[1];
						if (!string.IsNullOrWhiteSpace(eventWaitHandle))
						{
							// stopRequested event
							_stopRequestEvent = EventWaitHandle.OpenExisting(eventWaitHandle);
						}
					}
					catch (Exception e)
                    {
						Ts.TraceException(e, "Run");
					}

					if (args.Length > 2)
					{
						try
						{
							string eventWaitHandle = args[2];
							if (!string.IsNullOrWhiteSpace(eventWaitHandle))
							{
								// notifyIsRunning event
								notifyIsRunning = EventWaitHandle.OpenExisting(eventWaitHandle);
							}
						}
						catch (Exception e)
						{
							Ts.TraceException(e, "Run");
						}

						// The token is duplicated only when both the process id and the handle
						// value are present, so five arguments are needed.
						if (args.Length > 4)
						{
							string callerProcessId = args[3];
							string callerAccessToken = args[4];
							try
							{
								Process callerProcess = Process.GetProcessById(Convert.ToInt32(callerProcessId));
								int nCallerToken = Convert.ToInt32(callerAccessToken);
								Process currentProcess = Process.GetCurrentProcess();

								IntPtr tokenHandle;
								uint dwDesiredAccess = 0;
								// Option 2 is DUPLICATE_SAME_ACCESS, so the copy gets the caller's
								// access rights and dwDesiredAccess is ignored; the handle value
								// is only meaningful inside the caller's process, which is why it
								// must be duplicated into this one.
								if (Kernel32.DuplicateHandle(callerProcess.Handle, (IntPtr)nCallerToken, currentProcess.Handle, out tokenHandle, dwDesiredAccess, false, 2))
								{
									_callerIdentity = new WindowsIdentity(tokenHandle);
								}
							}
							catch (Exception e)
							{
								Ts.TraceException(e, "Run");
							}
						}
					}
				}
			}

			if (_callerIdentity == null)
			{
				Ts.TraceInformation("No identity to impersonate");
			}
			else
			{
				Ts.TraceInformation("Caller identity: " + _callerIdentity.Name);
			}
            
			// This is hooked before StartService so that dependencies of the manager assemblies
			// that the runtime cannot find are resolved from _pcmoverFolder.
			AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

			if (!StartService())
			{
				Ts.TraceInformation("Error starting service");
				return 1;
			}

			if (notifyIsRunning != null)
			{
				notifyIsRunning.Set();
				notifyIsRunning = null;
			}

			if (_stopRequestEvent != null)
			{
				// WaitAny returns the index of the signalled handle: 0 means a service manager set
				// _exitEvent, and 1 means the caller asked to stop, in which case the hosts are
				// closed here.
				var result = WaitHandle.WaitAny(new WaitHandle[] { _exitEvent, _stopRequestEvent });
				if (result == 1)
				{
					StopService();
				}
			}
			else
			{
				_exitEvent.WaitOne();
			}

			Ts.TraceInformation("Service finished running");
			return 0;
		}
		/// <summary>
		/// A failed plain load is retried as the caller, which covers files that only the caller's
		/// account can read; returning null lets the runtime report the load as failed.
		/// </summary>
		Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
		{
			Ts.TraceInformation(string.Format("AssemblyResolve of {0}", args.RequestingAssembly));

			AssemblyName assemblyName = new AssemblyName(args.Name);

			string pathOfLocalAssembly = Path.Combine(_pcmoverFolder, assemblyName.Name + ".dll");

			try
			{
				// try to load the assembly from the directory.
				return Assembly.LoadFrom(pathOfLocalAssembly);
			}
			catch (Exception)
			{
			}

			// try to impersonate the caller and then load the assembly
			if (_callerIdentity == null)
			{
				return null;
			}

			using (_callerIdentity.Impersonate())
			{
				try
				{
					return Assembly.LoadFrom(pathOfLocalAssembly);
				}
				catch (Exception)
				{
					return null;
				}
			}
		}
		/// <summary>
		/// The PcmoverManager host is created before the DownloadManager host, and a failure of the
		/// second closes the first, so the method returns true only when both hosts exist. Only
		/// manager creation is impersonated; CreateServiceHost runs under the process's own
		/// identity.
		/// </summary>
		bool StartService()
		{
			_preloadedAssemblies = new List<string>();

			try
			{
				using (_callerIdentity?.Impersonate())
                {
					_pcmoverManager = CreateServiceManager(Path.Combine(_pcmoverFolder, PCmoverManagerName));
                }

				_pcmoverServiceHost = _pcmoverManager?.CreateServiceHost();
				if (_pcmoverServiceHost == null)
				{
					Ts.TraceInformation("PcmoverManager.CreateServiceHost returned null");
					return false;
				}

				IServiceManager downloadServiceManager = null;
				using (_callerIdentity?.Impersonate())
                {
					downloadServiceManager = CreateServiceManager(Path.Combine(_pcmoverFolder, DownloadManagerName));
				}

				_downloadServiceHost = downloadServiceManager != null ? downloadServiceManager.CreateServiceHost() : null;
				if (_downloadServiceHost == null)
				{
					Ts.TraceInformation("DownloadManager.CreateServiceHost returned null");
					StopService();
					return false;
				}

				Ts.TraceInformation("Service started");
				return true;
			}
			finally
			{
				// get rid of the container used to preload all referenced assemblies
				_preloadedAssemblies = null;
			}
		}
		/// <summary>
		/// Returns null when the file is missing, no exported class implements IServiceManager, or
		/// loading or construction throws. Only the first matching class is used, and it receives
		/// the shared exit event and the caller identity.
		/// </summary>
		IServiceManager CreateServiceManager(string assemblyPath)
		{
			IServiceManager serviceManager = null;

			try
			{
				if (System.IO.File.Exists(assemblyPath))
				{
					// Load the assembly containing the service manager
					var assembly = Assembly.LoadFrom(assemblyPath);
					Ts.TraceCaller("Assembly " + assemblyPath + " loaded", "CreateServiceManager");
					foreach (var type in assembly.GetExportedTypes())
					{
						if (type.IsClass && typeof(IServiceManager).IsAssignableFrom(type))
						{
							serviceManager = Activator.CreateInstance(type) as IServiceManager;
							PreloadReferencedAssemblies(assembly);
							serviceManager.ExitEvent = _exitEvent;
							serviceManager.InvokerIdentity = _callerIdentity;
							break;
						}
					}
				}
				else
				{
					Ts.TraceCaller("Assembly " + assemblyPath + " does not exist", "CreateServiceManager");
				}
			}
			catch (Exception e)
			{
				Ts.TraceException(e, "CreateServiceManager");
			}

			return serviceManager;
		}
		/// <summary>
		/// Loads each referenced assembly that exists in _pcmoverFolder, then recurses into it;
		/// references not found there, such as framework assemblies, are skipped. Needs
		/// _preloadedAssemblies to be non-null, so it can only run inside StartService.
		/// </summary>
		bool PreloadReferencedAssemblies(Assembly assembly)
		{
			int preloaded = 0;
			int error = 0;

			foreach (var referencedAssemblyName in assembly.GetReferencedAssemblies())
			{
				try
				{
					// pass the shorter name form (without file extension) -- the one we will search for
					var shortName = referencedAssemblyName.Name;

					if (_preloadedAssemblies.Contains(shortName))
					{
						continue;
					}

					string path = Path.Combine(_pcmoverFolder, shortName + ".dll");
					if (File.Exists(path))
					{
						// The name is recorded before recursing so that cycles end and shared
						// dependencies load once: if A references B and C and B references C, C is
						// loaded only under B.
						_preloadedAssemblies.Add(shortName);
						// recurse dependency loading
						var subAssembly = Assembly.LoadFrom(path);

						if (subAssembly != null)
						{
							PreloadReferencedAssemblies(subAssembly);
						}
						++preloaded;
					}
				}
				catch (Exception e)
				{
					Ts.TraceException(e, "PreloadReferencedAssemblies");
					++error;
				}
			}

			return (error == 0);
		}
		/// <summary>
		/// The pcmover manager gets OnStop before its host is closed, and each null check lets this
		/// run after a partial start.
		/// </summary>
		void StopService()
		{
			_pcmoverManager?.OnStop();
			_pcmoverServiceHost?.Close();
			_pcmoverServiceHost = null;
			_pcmoverManager = null;

			_downloadServiceHost?.Close();
			_downloadServiceHost = null;
		}
		ServiceHost _pcmoverServiceHost;
		ServiceHost _downloadServiceHost;
		IServiceManager _pcmoverManager;
		EventWaitHandle _stopRequestEvent;
		WindowsIdentity _callerIdentity;
		List<string> _preloadedAssemblies;

		LlTraceSource Ts = new LlTraceSource("PcmoverLoadManager", System.Diagnostics.SourceLevels.All);
		ManualResetEvent _exitEvent = new ManualResetEvent(false);
		/// <summary>
		/// When no arguments are given, the managers are looked for in the current working
		/// directory.
		/// </summary>
		string _pcmoverFolder = ".";
		const string PCmoverManagerName = "PcmoverManager.dll";
		const string DownloadManagerName = "DownloadManager.dll";
	}
}
