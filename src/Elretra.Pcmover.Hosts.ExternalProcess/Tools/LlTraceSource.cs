using System;
using System.Diagnostics;
using System.IO;

namespace Elretra.Tools.Helpers
{
    /// <summary>
    /// A trace source that writes each line at once to a log file.
    /// </summary>
    public class LlTraceSource : TraceSource
    {
        /// <summary>
        /// defaultLevel decides which events pass; the host uses All.
        /// </summary>
        public LlTraceSource(string name, SourceLevels defaultLevel)
            : base(name, defaultLevel)
        {
        }

        /// <summary>
        /// Logs to the file at relativePath under the user's application data folder.
        /// </summary>
        public void InitLoggingFromAppData(string relativePath)
        {
            // Backslashes in relativePath become this platform's separator:
            // Elretra\PCmover\ProcessAssembly.log becomes Elretra/PCmover/ProcessAssembly.log on
            // Linux.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), relativePath.Replace('\\', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Append keeps the logs of earlier runs. ReadWrite sharing lets another process read
            // the log while it is being written.
            var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            // AutoFlush writes each line at once, so a log read right after the process ends is
            // complete.
            Listeners.Add(new TextWriterTraceListener(new StreamWriter(stream) { AutoFlush = true }));
        }

        /// <summary>
        /// Mono's System.dll drops the TraceEvent call of TraceSource.TraceInformation, so it writes nothing there.
        /// </summary>
        public new void TraceInformation(string message)
        {
            TraceEvent(TraceEventType.Information, 0, message);
        }

        public void TraceCaller(string message, string caller)
        {
            TraceInformation(caller + ": " + message);
        }

        public void TraceException(Exception exception, string caller)
        {
            // Logs the whole exception text, stack trace included, as an Error event.
            TraceEvent(TraceEventType.Error, 0, caller + ": " + exception);
        }
    }
}
