using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Forms;
using DalviVanStarter;
using GarneLio;
using Xunit;

// The tests share the settings in the registry, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalviVan.Tests
{
	/// <summary>
	/// Starts the service as the tray program does and calls it over HTTP.
	/// </summary>
	public static class Service
	{
		public static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public static NotificationIcon Start()
		{
			DalviVanRegistry.SetPort(FreePort());
			DalviVanRegistry.SetUrl("/usr/bin/true");
			return new NotificationIcon();
		}

		public static void Click(NotificationIcon icon, string menu)
		{
			NotifyIcon notifyIcon = (NotifyIcon)typeof(NotificationIcon).GetField("notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(icon);
			foreach (MenuItem item in notifyIcon.ContextMenu.MenuItems) {
				if (item.Text == menu) {
					item.PerformClick();
				}
			}
		}

		public static string Get(string pathAndQuery, int port = 0)
		{
			using (WebClient client = new WebClient()) {
				return client.DownloadString("http://localhost:" + (port == 0 ? DalviVanRegistry.GetPort() : port) + "/" + pathAndQuery);
			}
		}

		/// <summary>
		/// The devices that a discovery call lists, from its answer cb({...}).
		/// </summary>
		public static Response Results(string call)
		{
			string answer = Get(call + "?callback=cb&discoveryMode=results");
			Assert.StartsWith("cb({", answer);
			byte[] json = Encoding.UTF8.GetBytes(answer.Substring(3, answer.Length - 4));
			return (Response)new DataContractJsonSerializer(typeof(Response)).ReadObject(new MemoryStream(json));
		}
	}
}
