/*
 * Describes this host for serialization: the first usable IPv4 address, its adapter's MAC, and
 * fixed OS and version details. getNetworkInfo walks adapters and their unicast addresses in
 * enumeration order. It stops at the first address that is not loopback, not IPv6 and is
 * DNS-eligible. If none matches, ip and mac stay null.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Serialization;
namespace GarneLio
{
	[DataContract]
	public class NetworkInfo
	{
		public NetworkInfo ()
		{
			this.os = new OS();
			this.version = new Version();
		}
		
		
		[DataMember]
		public String ip;
		[DataMember]
		public String mac;
		[DataMember]
		public bool irda = false;
		[DataMember]
		public OS os;
		[DataMember]
		public Version version;
		
		/// <summary>
		/// Not data members, so they are left out of serialization.
		/// </summary>
		public NetworkInterface intf;
		public IPAddress ipAddr;
		
		public static NetworkInfo getNetworkInfo()
		{
			NetworkInfo nwinfo = new NetworkInfo();
			NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces ();
			bool continueLoop = true;
			foreach (NetworkInterface adapter in nics) {
				if (!continueLoop){
					break;
				}
				IPInterfaceProperties properties = adapter.GetIPProperties ();

				foreach (UnicastIPAddressInformation ip in properties.UnicastAddresses) {
					if (!continueLoop){
						break;
					}
					if (!IPAddress.IsLoopback (ip.Address) && (ip.Address.AddressFamily != AddressFamily.InterNetworkV6)
						&& ip.IsDnsEligible) {
						continueLoop = false;
						nwinfo.ip = ip.Address.ToString();
						nwinfo.mac = formatMac(adapter.GetPhysicalAddress().ToString());
						nwinfo.intf = adapter;
						nwinfo.ipAddr = ip.Address;						
						break;
					}
				}
			}
			return nwinfo;
		}
		
		
		private static String formatMac(String mac)
		{
			String fMac = "";
			// Example: 001A2B3C4D5E becomes 00-1a-2b-3c-4d-5e; any other length, such as an empty
			// address, is returned unchanged.
			if (mac.Length != 12)	
			{
				return mac;
			}
			for (int i = 0; i < 6; i++)
			{
				fMac = fMac +  mac.Substring(i*2,2).ToLower();
				if (i<5)
				{
					fMac = fMac + "-";
				}
			}
			return fMac;
		}
	}
}
