using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Garra
{
    partial class Server
    {
        // IPv4 da LAN. Descarta VMware/VirtualBox/WSL/Hyper-V/loopback.
        public static List<string> LocalIps()
        {
            var result = new List<string>();
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                    var name = (nic.Description + " " + nic.Name).ToLowerInvariant();
                    if (name.Contains("virtual") || name.Contains("vmware") || name.Contains("vethernet") ||
                        name.Contains("hyper-v") || name.Contains("vpn") || name.Contains("tap-") || name.Contains("wsl"))
                        continue;

                    var props = nic.GetIPProperties();
                    bool hasGw = props.GatewayAddresses.Count > 0;
                    foreach (var a in props.UnicastAddresses)
                    {
                        if (a.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        string ip = a.Address.ToString();
                        if (ip.StartsWith("169.254.")) continue; // APIPA
                        if (hasGw) result.Insert(0, ip);        // com gateway = a rede de verdade
                        else result.Add(ip);
                    }
                }
            }
            catch { }
            return result;
        }
    }
}
