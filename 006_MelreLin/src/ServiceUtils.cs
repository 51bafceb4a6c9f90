/*
 * Stops or starts a Windows service, acting only when it is not already in that state and then
 * blocking until it gets there or the timeout ends; also reads a service's executable path from
 * its ImagePath registry value.
 */
using System;
using System.ServiceProcess;
using Microsoft.Win32;

namespace MelreLin
{
    internal static class ServiceUtils
    {
        public static void StopService(string serviceName, TimeSpan timeout)
        {
            using (var service = new ServiceController(serviceName))
            {
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    service.Stop();
                    // WaitForStatus throws a System.ServiceProcess.TimeoutException if the service
                    // has not stopped when the timeout runs out.
                    service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                }
            }
        }

        public static void StartService(string serviceName, TimeSpan timeout)
        {
            using (var service = new ServiceController(serviceName))
            {
                if (service.Status != ServiceControllerStatus.Running)
                {
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                }
            }
        }

        /// <summary>
        /// The service's executable path from its ImagePath, without quotes and arguments.
        /// </summary>
        public static string GetServiceImagePath(string serviceName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName))
            {
                if (key == null)
                    throw new InvalidOperationException(string.Format("Service {0} is not installed.", serviceName));
                // A missing ImagePath value becomes an empty string here, so the method then
                // returns an empty string.
                string imagePath = Environment.ExpandEnvironmentVariables(Convert.ToString(key.GetValue("ImagePath"))).Trim();
                // Example: "C:\Program Files\App\svc.exe" -k net yields C:\Program
                // Files\App\svc.exe, the text between the first two quotes.
                if (imagePath.StartsWith("\""))
                    return imagePath.Substring(1, imagePath.IndexOf('"', 1) - 1);
                return imagePath;
            }
        }
    }
}
