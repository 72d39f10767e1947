/*
 * Returns the local host's first IPv4 address as text, or an empty string when resolving the host
 * name yields none.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Torritix.SupportAssist.Client.Plugin.Registration
{
    public static class NetworkUtility
    {
        /// <summary>
        /// Method to get the IP Address
        /// </summary>
        /// <returns></returns>
        public static string GetIpAddress()
        {
            // Only InterNetwork (IPv4) entries qualify, so IPv6 entries are skipped and the first
            // IPv4 match in resolver order wins.
            var ip = Dns.GetHostEntry(Dns.GetHostName()).AddressList.FirstOrDefault(i => i.AddressFamily == AddressFamily.InterNetwork);
            if (ip != null)
            {
                return Convert.ToString(ip);
            }
            return string.Empty;
        }
    }
}
