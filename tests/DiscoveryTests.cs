/*
 * Tests the service's two discovery calls over HTTP, with the test's own sockets playing the
 * devices. Each test gets a new class instance, which starts the service and stops it again
 * through the tray menu. The GC test sends a UDP multicast announcement and reads the collected
 * results. The DLNA test answers the service's SSDP search with a LOCATION, serves the description
 * at that address, and expects it in the results.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DalviVanStarter;
using GarneLio;
using Xunit;

namespace DalviVan.Tests
{
	/// <summary>
	/// Runs in the test command's network namespace: the test's own sockets on loopback stand in for the devices.
	/// </summary>
	public class DiscoveryTests : IDisposable
	{
		/// <summary>
		/// xUnit makes a new instance for each test, so every test starts its own service on a
		/// fresh port, and Dispose clicks Stop after it.
		/// </summary>
		NotificationIcon icon = Service.Start();

		public void Dispose()
		{
			Service.Click(icon, "Stop");
		}

		[Fact]
		public void GcDiscoveryListsARepeatedAnnouncementOnce()
		{
			Assert.Equal("cb(({'result':'ok'}))", Service.Get("gcdiscovery?callback=cb&discoveryTime=2&discoveryMode=init"));
			Thread.Sleep(1000);
			// Port 0 lets the OS choose a free loopback port for the sender.
			using (UdpClient device = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) {
				byte[] announcement = Encoding.UTF8.GetBytes("announce extender 1");
				IPEndPoint group = new IPEndPoint(IPAddress.Parse("239.255.250.250"), 9131);
				device.Send(announcement, announcement.Length, group);
				// The announcement is sent twice, and the results must still hold exactly one
				// device.
				device.Send(announcement, announcement.Length, group);
			}
			// Together with the earlier one-second sleep, the test waits 3.5 seconds after init
			// before it reads the final results.
			Thread.Sleep(2500);

			Response results = Service.Results("gcdiscovery");
			Assert.Equal("final", results.status);
			Assert.Equal("announce extender 1", Assert.Single(results.devices).info);
			// Any discoveryMode other than the known ones is expected to return an error.
			Assert.Equal("cb(({'error':'invalid mode'}))", Service.Get("gcdiscovery?callback=cb&discoveryMode=other"));
		}

		[Fact]
		public void DlnaDiscoveryFetchesTheDescriptionOfEachAnsweringDevice()
		{
			const string description = "<root><device><friendlyName>Test renderer</friendlyName></device></root>";
			int httpPort = Service.FreePort();
			string location = "http://127.0.0.1:" + httpPort + "/description.xml";
			HttpListener http = new HttpListener();
			http.Prefixes.Add("http://127.0.0.1:" + httpPort + "/");
			http.Start();
			UdpClient ssdp = new UdpClient();
			ssdp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			// ReuseAddress must be set before Bind so that port 1900 can be shared with other
			// sockets on the machine.
			ssdp.Client.Bind(new IPEndPoint(IPAddress.Any, 1900));
			ssdp.JoinMulticastGroup(IPAddress.Parse("239.255.255.250"));
			// Both threads loop until the finally block closes their socket or listener, which
			// throws and ends them.
			new Thread(() => Serve(http, description)).Start();
			new Thread(() => Answer(ssdp, location)).Start();
			try {
				Assert.Equal("cb({'result':'ok'})", Service.Get("dlnadiscovery?callback=cb&discoveryTime=3&discoveryMode=init"));
				Thread.Sleep(1000);
				// A second init while the first discovery runs interrupts it and starts anew.
				Assert.Equal("cb({'result':'ok'})", Service.Get("dlnadiscovery?callback=cb&discoveryTime=3&discoveryMode=init"));
				// An init after the search is over, while the description is still to be fetched, starts anew too.
				Thread.Sleep(4000);
				Assert.Equal("cb({'result':'ok'})", Service.Get("dlnadiscovery?callback=cb&discoveryMode=init"));
				// past the time the new discovery's checker starts over
				Thread.Sleep(6000);

				Response results = Service.Results("dlnadiscovery");
				// The loop polls once a second, up to 30 times, until the status is final.
				for (int i = 0; i < 30 && results.status != "final"; i++) {
					Thread.Sleep(1000);
					results = Service.Results("dlnadiscovery");
				}
				Assert.Equal("final", results.status);
				Device device = Assert.Single(results.devices);
				Assert.Equal(location, device.location);
				Assert.Equal(description, device.info);
			} finally {
				ssdp.Close();
				http.Close();
			}
		}

		static void Serve(HttpListener http, string description)
		{
			try {
				while (true) {
					HttpListenerContext context = http.GetContext();
					byte[] body = Encoding.UTF8.GetBytes(description);
					context.Response.OutputStream.Write(body, 0, body.Length);
					context.Response.Close();
				}
			} catch (Exception) {
				// closed at the end of the test
			}
		}

		static void Answer(UdpClient ssdp, string location)
		{
			try {
				while (true) {
					// Receive fills in the sender, so each answer goes back to the socket that
					// sent the search.
					IPEndPoint from = null;
					string search = Encoding.UTF8.GetString(ssdp.Receive(ref from));
					if (search.StartsWith("M-SEARCH")) {
						byte[] answer = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nLOCATION: " + location + "\r\nST: upnp:rootdevice\r\n\r\n");
						ssdp.Send(answer, answer.Length, from);
					}
				}
			} catch (Exception) {
				// closed at the end of the test
			}
		}
	}
}
