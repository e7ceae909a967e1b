using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;

namespace aldenoCore.Classes.Util
{
    /// <summary>
    /// Windows services, found by service name or display name: installed, start type and start.
    /// </summary>
    public static class ServiceUtil
    {
        private static readonly TimeSpan longRunningStartTimeOut = TimeSpan.FromMinutes(5); // a workflow host can take minutes to start

        public static bool IsServiceInstalled(string name)
        {
            return FindService(name) != null;
        }

        /// <summary>
        /// Sets the service's start type to automatic; true when sc.exe succeeded.
        /// </summary>
        public static bool EnableService(string name)
        {
            return SetStartType(name, "auto");
        }

        /// <summary>
        /// Sets the service's start type to disabled.
        /// </summary>
        public static void DisableService(string name)
        {
            SetStartType(name, "disabled");
        }

        /// <summary>
        /// Starts the service unless it runs, and waits up to 5 minutes for it to run.
        /// </summary>
        public static bool TryStartLongRunningService(string name)
        {
            var service = FindService(name);
            if (service == null)
                return false;
            try
            {
                if (service.Status != ServiceControllerStatus.Running && service.Status != ServiceControllerStatus.StartPending)
                    service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, longRunningStartTimeOut);
                return true;
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
            finally
            {
                service.Dispose();
            }
        }

        private static ServiceController FindService(string name)
        {
            return ServiceController.GetServices().FirstOrDefault(s =>
                string.Equals(s.ServiceName, name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(s.DisplayName, name, StringComparison.OrdinalIgnoreCase));
        }

        private static bool SetStartType(string name, string startType)
        {
            var service = FindService(name);
            if (service == null)
                return false;
            var psi = new ProcessStartInfo("sc.exe", string.Format("config \"{0}\" start= {1}", service.ServiceName, startType))
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (var sc = Process.Start(psi))
            {
                sc.WaitForExit();
                return sc.ExitCode == 0;
            }
        }
    }
}
