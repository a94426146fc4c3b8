using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace Util
{
    internal static class EnvironmentCheck
    {
        const string BonjourServiceName = "Bonjour Service";

        /// <summary>
        /// Apple's Bonjour is installed when its Windows service is there.
        /// </summary>
        public static bool IsBonjourInstalled()
        {
            try
            {
                return ServiceController.GetServices().Any(s => s.ServiceName == BonjourServiceName);
            }
            catch (Exception ex)
            {
                Trace.TraceError("IsBonjourInstalled: " + ex.Message);
                return false;
            }
        }

        public static bool Is64BitOperatingSystem
        {
            get { return Environment.Is64BitOperatingSystem; }
        }

        /// <summary>
        /// The status of the Bonjour service as text ("Running", "Stopped", ...), never null.
        /// </summary>
        public static string BonjourServiceStatus()
        {
            try
            {
                using (var service = new ServiceController(BonjourServiceName))
                {
                    return service.Status.ToString();
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("BonjourServiceStatus: " + ex.Message);
                return "Unknown";
            }
        }

        /// <summary>
        /// Waits up to ten seconds for the WPF application object to exist.
        /// </summary>
        public static bool WaitForCurrentAppToComeAlive()
        {
            for (int i = 0; i < 100; i++)
            {
                if (System.Windows.Application.Current != null)
                {
                    return true;
                }
                Thread.Sleep(100);
            }
            return System.Windows.Application.Current != null;
        }
    }
}
