/*
 * Plain base discovery on its own multicast group, hello and parsing unchanged.
 */
namespace GarneLio
{
	public class GCDiscovery : DeviceDiscovery
	{
	
		public GCDiscovery (int discoveryTime)  : base ("239.255.250.250", 9131, 9131, discoveryTime)
		{
			this.discoveryType = "gc";
		}
	}
}
