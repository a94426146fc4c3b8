/*
 * Static helpers that read the running assembly's version, save the app's user settings and find
 * free TCP ports by checking the machine's active TCP listeners.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;

namespace Util
{
    internal static class GeneralUtils
    {
        public static Version ApplicationVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version;
        }

        public static void SaveSettings()
        {
            TuneRelay.Properties.Settings.Default.Save();
        }

        /// <summary>
        /// The first port from 'from' to 'to' on which nothing listens, or -1 when there is none.
        /// </summary>
        public static int AvailablePort(int from, int to)
        {
            var used = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Select(ep => ep.Port).ToList();
            // The range includes both ends. If from is greater than to, the loop never runs and -1
            // is returned.
            for (int port = from; port <= to; port++)
            {
                if (!used.Contains(port))
                {
                    return port;
                }
            }
            return -1;
        }

        public static bool IsTCPPortAvailable(int port)
        {
            // Only listening sockets count here, so a port used only by outgoing connections still
            // reports as available.
            return !IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(ep => ep.Port == port);
        }
    }
}
