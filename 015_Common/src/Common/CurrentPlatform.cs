/*
 * Platform checks built on Environment.OSVersion, plus IPv4 helpers that gather this machine's
 * addresses and reorder address lists so that local entries collapse into one leading 127.0.0.1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using NLog;

namespace Common
{
    public static class CurrentPlatform
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// True on Mac/Unix or on Windows with major version 6 or later; if reading the version
        /// fails, the error is logged and false is returned.
        /// </summary>
        public static bool SupportsPrintQueueUpdate
        {
            get
            {
                try
                {
                    return IsMac || Environment.OSVersion.Version.Major >= 6;
                }
                catch (Exception e)
                {
                    logger.Error(e, "Cannot detect version of OS.");
                    return false;
                }
            }
        }

        public static bool WindowsVista
        {
            get
            {
                return Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 0;
            }
        }

        public static bool Windows7
        {
            get
            {
                return Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 1;
            }
        }

        /// <summary>
        /// Both the MacOSX and Unix platform ids count, so any Unix-like host is treated as Mac.
        /// </summary>
        public static bool IsMac = Environment.OSVersion.Platform == PlatformID.MacOSX || Environment.OSVersion.Platform == PlatformID.Unix;

        /// <summary>
        /// Sort IPs in the way that all localhost ips are first in the array.
        /// </summary>
        public static string[] OrderLocalHostFirst(this IEnumerable<string> addresses)
        {
            string[] localIps = GetLocalIps();
            IEnumerable<string> removedLocalIps = addresses.Where(ip => !localIps.Contains(ip));
            //No local ip has been removed.
            if (removedLocalIps.Count() == addresses.Count())
            {
                return removedLocalIps.ToArray();
            }
            return new[] { "127.0.0.1" }.Concat(removedLocalIps).ToArray();
        }

        /// <summary>
        /// Takes the IPv4 unicast addresses of every interface, whatever its status, except the
        /// literal 127.0.0.1.
        /// </summary>
        public static string[] GetLocalIps()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                                   .SelectMany(x => x.GetIPProperties().UnicastAddresses.Where(y => y.Address.AddressFamily == AddressFamily.InterNetwork && y.Address.ToString() != "127.0.0.1")
                                                                                              .Select(y => y.Address.ToString()))
                                   .ToArray();
        }
    }
}
