/*
 * Lists the machine's IPv4 addresses by walking each network interface's unicast addresses and
 * keeping those in the InterNetwork family, each wrapped as its address text. No interface is
 * skipped for its type or state, and IPv6 addresses are left out.
 */
namespace Lorvator.Collaboration
{
	using System.Collections.Generic;
	using System.Net.NetworkInformation;
	using System.Net.Sockets;

	public class IPAddressInfo
	{
		public string Address { get; set; }
	}

	public static class CollaborationServer
	{
		/// <summary>
		/// Every IPv4 address of this machine, 127.0.0.1 among them.
		/// </summary>
		public static List<IPAddressInfo> GetLocalIPAddressInfos()
		{
			List<IPAddressInfo> ipAddressInfos = new List<IPAddressInfo>();

			foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
			{
				foreach (UnicastIPAddressInformation unicastAddress in networkInterface.GetIPProperties().UnicastAddresses)
				{
					if (unicastAddress.Address.AddressFamily == AddressFamily.InterNetwork)
					{
						ipAddressInfos.Add(new IPAddressInfo { Address = unicastAddress.Address.ToString() });
					}
				}
			}

			return ipAddressInfos;
		}
	}
}
