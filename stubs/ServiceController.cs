// Stand-in for the Windows service manager behind System.ServiceProcess, which Mono lacks off
// Windows. A service is an executable script in the "services" folder beside the program, named
// as the service and run like an init script: "start", "stop", and "status" (exit 0 while it runs).
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StopPending = 3,
        Running = 4
    }

    public class ServiceController
    {
        private readonly string script;

        private ServiceController(string script)
        {
            this.script = script;
            Refresh();
        }

        public string ServiceName
        {
            get { return Path.GetFileName(script); }
        }

        /// <summary>
        /// The status read when the controller was made or last refreshed.
        /// </summary>
        public ServiceControllerStatus Status { get; private set; }

        public static ServiceController[] GetServices()
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "services");
            if (!Directory.Exists(folder))
            {
                return new ServiceController[0];
            }
            return Directory.GetFiles(folder).Select(f => new ServiceController(f)).ToArray();
        }

        public void Start()
        {
            if (Run("start") != 0)
            {
                throw new InvalidOperationException("Cannot start service " + ServiceName + ".");
            }
        }

        public void Stop()
        {
            if (Run("stop") != 0)
            {
                throw new InvalidOperationException("Cannot stop service " + ServiceName + ".");
            }
        }

        public void Refresh()
        {
            Status = Run("status") == 0 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            Refresh();
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= end)
                {
                    throw new TimeoutException("Service " + ServiceName + " did not reach " + desiredStatus + ".");
                }
                Thread.Sleep(250);
                Refresh();
            }
        }

        private int Run(string command)
        {
            ProcessStartInfo info = new ProcessStartInfo(script, command) { UseShellExecute = false };
            using (Process process = Process.Start(info))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
