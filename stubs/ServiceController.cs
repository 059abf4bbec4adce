// Stand-in for Windows' service control manager, compiled into DockStartup off Windows, where
// Mono leaves ServiceController unimplemented. The service database is where Windows keeps it,
// HKLM\SYSTEM\CurrentControlSet\Services\NAME (ImagePath, Start), in Mono's registry; a service
// runs under mono-service, whose lock file NAME.lock in the temp folder names its process.
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, StartPending, StopPending, Running, ContinuePending, PausePending, Paused }

    public class ServiceController : IDisposable
    {
        readonly string name;

        public ServiceController(string name) { this.name = name; }

        string LockFile { get { return Path.Combine(Path.GetTempPath(), name + ".lock"); } }

        // A name with no ImagePath is no service, as on Windows.
        string ImagePath()
        {
            string path = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\" + name, "ImagePath", null) as string;
            if (string.IsNullOrEmpty(path)) throw new InvalidOperationException("Service " + name + " was not found on computer '.'.");
            return path;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                ImagePath();
                int pid;
                try { pid = int.Parse(File.ReadAllText(LockFile).Trim()); }
                catch (Exception) { return ServiceControllerStatus.Stopped; }
                try { using (Process.GetProcessById(pid)) return ServiceControllerStatus.Running; }
                catch (ArgumentException) { return ServiceControllerStatus.Stopped; }
            }
        }

        // mono-service sends the service to the background and returns at once.
        public void Start()
        {
            using (Process host = Process.Start(new ProcessStartInfo("mono-service", "-l:" + LockFile + " " + ImagePath()) { UseShellExecute = false }))
                host.WaitForExit();
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (Status != desiredStatus)
            {
                if (clock.Elapsed > timeout) throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(250);
            }
        }

        public void Dispose() { }
    }
}
