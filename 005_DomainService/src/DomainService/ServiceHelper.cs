using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using Telreria;

namespace DomainService
{
    /// <summary>
    /// The agent's Windows service as the Service Control Manager and the task scheduler see it.
    /// Where there is no service manager, IsInstalled answers false and Status null; the task and
    /// uninstall calls throw, and their callers catch that.
    /// </summary>
    public class ServiceHelper
    {
        readonly string serviceName;
        readonly BasicLogger logger;

        public ServiceHelper(string serviceName, BasicLogger logger)
        {
            this.serviceName = serviceName;
            this.logger = logger;
        }

        string WatchDogTaskName => serviceName + " WatchDog";

        public bool IsInstalled()
        {
            try
            {
                return ServiceController.GetServices().Any(s => string.Equals(s.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception e)
            {
                logger.Log("Cannot list services: " + e.Message, BasicLogger.LogLevels.Debug);
                return false;
            }
        }

        /// <summary>The service's status, or null when it is not installed.</summary>
        public string Status()
        {
            if (!IsInstalled()) return null;
            using (var sc = new ServiceController(serviceName))
                return sc.Status.ToString();
        }

        /// <summary>An hourly task that starts the service again should it have stopped.</summary>
        public void CreateWatchDogScheduledTask()
        {
            Run("schtasks.exe", $"/Create /F /TN \"{WatchDogTaskName}\" /SC HOURLY /RU SYSTEM /TR \"sc.exe start {serviceName}\"");
        }

        public void DeleteWatchDogScheduledTask()
        {
            Run("schtasks.exe", $"/Delete /F /TN \"{WatchDogTaskName}\"");
        }

        /// <summary>Removes the service by name, stopping it first when stopFirst is set.</summary>
        public void UninstallMe(bool stopFirst)
        {
            if (stopFirst && IsInstalled())
            {
                using (var sc = new ServiceController(serviceName))
                {
                    if (sc.Status != ServiceControllerStatus.Stopped)
                    {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                }
            }
            Run("sc.exe", $"delete \"{serviceName}\"");
        }

        void Run(string file, string arguments)
        {
            logger.Log(file + " " + arguments, BasicLogger.LogLevels.Debug);
            using (var p = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, CreateNoWindow = true }))
            {
                p.WaitForExit();
                if (p.ExitCode != 0) throw new Exception($"{file} {arguments} failed with exit code {p.ExitCode}");
            }
        }
    }
}
