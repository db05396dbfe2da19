/*
 * Tests the dalvivan HTTP call by having the test stand in for the extender with a loopback
 * TcpListener on a port the OS picks. A background thread accepts each connection and gives it its
 * own thread, which answers every command ending in a carriage return with "reply to " plus that
 * command and records the command in received. Dispose stops the listener, which ends the accept
 * loop, and then stops the service through the tray menu.
 */
using System;
using System.Collections.Generic;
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
	/// The dalvivan call against the test's own TcpListener as the extender.
	/// </summary>
	public class DalviVanTests : IDisposable
	{
		/// <summary>
		/// Field initializers run before the constructor, so the service is already up when the
		/// listener starts.
		/// </summary>
		NotificationIcon icon = Service.Start();
		TcpListener extender = new TcpListener(IPAddress.Loopback, 0);
		List<string> received = new List<string>();
		/// <summary>
		/// Incremented with Interlocked because accept threads and the test read it concurrently.
		/// </summary>
		int accepted;

		public DalviVanTests()
		{
			extender.Start();
			// AcceptTcpClient blocks, so the loop needs its own thread, and Start must come before
			// it.
			new Thread(Accept).Start();
		}

		public void Dispose()
		{
			// Stopping the listener makes AcceptTcpClient throw SocketException, which ends
			// Accept.
			extender.Stop();
			Service.Click(icon, "Stop");
		}

		int Port {
			get { return ((IPEndPoint)extender.LocalEndpoint).Port; }
		}

		void Accept()
		{
			try {
				while (true) {
					TcpClient connection = extender.AcceptTcpClient();
					Interlocked.Increment(ref accepted);
					// One thread per connection, so a connection kept open does not block later
					// accepts.
					new Thread(() => Answer(connection)).Start();
				}
			} catch (SocketException) {
				// stopped at the end of the test
			}
		}

		void Answer(TcpClient connection)
		{
			NetworkStream stream = connection.GetStream();
			StringBuilder command = new StringBuilder();
			int read;
			// ReadByte returns -1 at end of stream, so the loop ends when the service closes the
			// connection.
			while ((read = stream.ReadByte()) >= 0) {
				command.Append((char)read);
				// The command keeps its carriage return, so "getdevices\r" is answered with "reply
				// to getdevices\r".
				if (read == '\r') {
					lock (received) {
						received.Add(command.ToString());
					}
					byte[] reply = Encoding.ASCII.GetBytes("reply to " + command);
					stream.Write(reply, 0, reply.Length);
					command.Clear();
				}
			}
		}

		[Fact]
		public void CommandIsSentAndTheReplyComesBack()
		{
			string answer = Service.Get("dalvivan?ip=127.0.0.1&port=" + Port + "&command=getdevices%0D&callback=cb");

			// The expected answer shows the reply's carriage return as 0x0D inside cb({...}).
			Assert.Equal("cb({'result':'reply to getdevices0x0D'})", answer);
			Assert.Equal(new[] { "getdevices\r" }, received);
		}

		[Fact]
		public void CallbackConnectionAndExtenderChoices()
		{
			Assert.Equal("({'result':'OK'})", Service.Get("dalvivan?ip=127.0.0.1&port=" + Port + "&command=a%0D"));

			Service.Get("dalvivan?ip=127.0.0.1&port=" + Port + "&command=b%0D&callback=cb&keepOpen=true");
			Service.Get("dalvivan?ip=127.0.0.1&port=" + Port + "&command=c%0D&callback=cb&keepOpen=true");
			// Three calls but two connections: "a" used one, and the two keepOpen calls shared a
			// second.
			Assert.Equal(2, accepted);

			// With no ip or port in the query, the service uses these stored extender settings.
			DalviVanRegistry.SetExtIp("127.0.0.1");
			DalviVanRegistry.SetExtPort(Port);
			Assert.Equal("cb({'result':'reply to d0x0D'})", Service.Get("dalvivan?command=d%0D&callback=cb"));
			// The apostrophe in the reply comes back escaped with a backslash.
			Assert.Equal("cb({'result':'reply to it\\'s0x0D'})", Service.Get("dalvivan?command=it's%0D&callback=cb"));
			// The rejected callback also keeps "f" from reaching the extender, as received below
			// shows.
			Assert.Equal("({'error':'invalid callback'})", Service.Get("dalvivan?command=f%0D&callback=c-b"));
			Assert.Equal(new[] { "a\r", "b\r", "c\r", "d\r", "it's\r" }, received);

			// FreePort's listener is already stopped, so nothing accepts, and the error text comes
			// back in the answer.
			string refused = Service.Get("dalvivan?ip=127.0.0.1&port=" + Service.FreePort() + "&command=e%0D&callback=cb");
			Assert.Contains("Connection refused", refused);
		}
	}
}
