/*
 * Discovers devices by sending a hello datagram to a multicast group and collecting the replies on
 * a worker thread for a set number of seconds. discover starts runDiscovery on a new thread, first
 * stopping any run still busy and waiting for it to end. runDiscovery clears the shared responses
 * set, sends, listens, and sets the end status when it exits. The status string is shared between
 * caller and worker and drives both shutdown and waiting. The responses set is locked on every
 * access. Subclasses change the hello text, the reply parsing and the end statuses.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Threading;
using System.Runtime.Serialization.Json;
using System.Text;
/// <summary>
/// Base class for Device discovery over network. 
/// </summary>
namespace GarneLio
{
   public class DeviceDiscovery
   {
	  /// <summary>
	  /// The broadcast_* values are returned by DlnaDiscovery's overrides; they mark the end of the
	  /// network stage while its HTTP checker still runs.
	  /// </summary>
	  public static String STATUS_INIT = "init";
	  public static String STATUS_BUSY = "busy";
	  public static String STATUS_INTERRUPTED = "interrupted";
	  public static String STATUS_BR_DONE = "broadcast_done";
	  public static String STATUS_BR_INTERRUPTED = "broadcast_interrupted";
	  public static String STATUS_DONE = "done";

	  protected int discoveryTime;
	  protected String groupAddress;
	  protected int port;
	  protected int respPort;
	  protected String discoveryType;
	  protected String status = null;
	  /// <summary>
	  /// A set with DiscoveryResponse's value equality: the same text from the same address and
	  /// port, such as answers to both initial sends, is kept once.
	  /// </summary>
	  protected HashSet<DiscoveryResponse> responses = new HashSet<DiscoveryResponse>();

	  private Thread discoveryThread = null;
	  private Socket udpSocket = null;

	  public DeviceDiscovery(String groupAddress, int port, int respPort, int discoveryTime)
	  {
		 this.status = DeviceDiscovery.STATUS_INIT;
		 this.discoveryTime = discoveryTime;
		 this.groupAddress = groupAddress;
		 this.port = port;
		 this.respPort = respPort;
	  }

	  protected virtual String getHelloMessage()
	  {
		 return "hello";
	  }

	  protected virtual String getStatusWhenDone()
	  {
		 return STATUS_DONE;
	  }

	  protected virtual String getStatusWhenInterrupted()
	  {
		 // The base class reports plain done after an interrupt, so discover's wait loop ends on
		 // done in both cases.
		 return STATUS_DONE;
	  }

	  protected virtual String parseResponse(String response)
	  {
		 return response;
	  }

	  public virtual String buildResponse()
	  {
		 Response resp = new Response();

		 Device dev;
		 // Locked so the worker cannot add to the set while it is enumerated, since changing a
		 // HashSet during enumeration throws.
		 lock (responses)
		 {
			foreach (DiscoveryResponse response in responses)
			{
			   dev = new Device();
			   dev.location = response.ip;
			   dev.port = response.port;
			   dev.info = response.response;
			   resp.devices.Add(dev);
			}
			// The base discovery has no second stage, so whatever has arrived is reported as
			// final, with current equal to total.
			resp.status = "final";
			resp.total = this.responses.Count;
			resp.current = this.responses.Count;
		 }
		 return resp.SerializeJSon();
	  }


	  public virtual void discover()
	  {
		 if (STATUS_BUSY.Equals(status))
		 {
			// Closing the socket makes the running worker's next socket call throw, which its
			// catch absorbs. Its finally then sets the interrupted end status that the loop below
			// waits for.
			status = STATUS_INTERRUPTED;
			stopDiscovery();
			Logger.log("Discovery - Interrupting thread");
			Logger.log("Discovery - Setting status for " + discoveryType + " to " + status);

			// Polls every 3 s until the previous worker has set its end status: done for the base
			// class, broadcast_interrupted for DlnaDiscovery.
			while (!STATUS_DONE.Equals(status) && !getStatusWhenInterrupted().Equals(status))
			{
			   Logger.log("Discovery - Current status for " + discoveryType + ": " + status);
			   Logger.log("Waiting for previous discovery to stop for " + discoveryType);
			   Thread.Sleep(3000);
			}
		 }


		 Logger.log("Starting discovery");

		 try
		 {
			Logger.log("Discovery - Current status for " + discoveryType + ": " + status);
			discoveryThread = new Thread(new ThreadStart(this.runDiscovery));
			discoveryThread.Start();
		 }
		 catch (Exception e)
		 {
			Logger.log("Error starting discovery thread for " + discoveryType);
			Logger.log(e.Message);
		 }
	  }

	  public void runDiscovery()
	  {
		 status = STATUS_BUSY;
		 lock (responses)
		 {
			responses.Clear();
		 }
		 Logger.log("Starting discovery for group " + groupAddress);

		 try
		 {

			IPEndPoint localEndpoint = new IPEndPoint(IPAddress.Any, respPort);
			EndPoint remoteEndpoint = localEndpoint;

			IPEndPoint broadcast = new IPEndPoint(IPAddress.Parse(groupAddress), port);
			udpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			// ReuseAddress has to be set before Bind to let other sockets bind the same response
			// port.
			udpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			udpSocket.Bind(localEndpoint);
			// Joins the group so datagrams sent to it arrive here. TTL 2 lets the hello cross at
			// most one router, and loopback delivers this host's own sends back to the socket.
			udpSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(broadcast.Address, IPAddress.Any));
			udpSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 2);
			udpSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, true);
			Logger.log("UDP-Socket setup done...\r\n");

			String helloMessage = getHelloMessage();
			Logger.log("Sending message " + helloMessage + "\r\n");

			byte[] datagramSend = System.Text.Encoding.UTF8.GetBytes(helloMessage);
			udpSocket.SendTo(datagramSend, SocketFlags.None, broadcast);
			udpSocket.SendTo(datagramSend, SocketFlags.None, broadcast);
			Logger.log("M-Search sent...\r\n");

			byte[] datagramReceive = new byte[64000];
			int length = 0;
			DateTime start = DateTime.Now;

			// Example: with discoveryTime 30, listening ends 30 s after start, and the hello is
			// resent about every 10 s, near 10 s and 20 s.
			DateTime end = start.Add(new TimeSpan(0, 0, 0, discoveryTime));
			DateTime send = start.Add(new TimeSpan(0, 0, 0, 10));
			bool running = true;
			while (running)
			{
			   DateTime now = DateTime.Now;
			   // The loop polls Available instead of blocking in ReceiveFrom, so the deadline,
			   // resend and status checks run even when nothing arrives.
			   if (now > end)
			   {
				  Logger.log("Discovery for " + discoveryType + " Time's up, quitting myself");
				  running = false;
				  break;
			   }
			   if (now > send)
			   {
				  udpSocket.SendTo(datagramSend, SocketFlags.None, broadcast);
				  send = now.Add(new TimeSpan(0, 0, 0, 10));
			   }

			   // A status set from outside, by discover or the DLNA checker, is how this loop is
			   // stopped.
			   if (DeviceDiscovery.STATUS_DONE.Equals(status) || DeviceDiscovery.STATUS_INTERRUPTED.Equals(status))
			   {
				  Logger.log("Discovery for " + discoveryType + " Interrupted, quitting myself");
				  running = false;
				  break;
			   }

			   if (udpSocket.Available > 0)
			   {
				  length = udpSocket.ReceiveFrom(datagramReceive, ref remoteEndpoint);
				  String response = System.Text.Encoding.UTF8.GetString(datagramReceive, 0, length);
				  // Parsed before the hello check, so a subclass's parsed form is what gets
				  // compared against the hello text.
				  response = parseResponse(response);
				  IPEndPoint ep = (IPEndPoint)remoteEndpoint;

				  DiscoveryResponse discResp = new DiscoveryResponse(ep.Address.ToString(), ep.Port, response);

				  if (length > 0)
				  {
					 // With loopback on, the host's own hello comes back; dropping text equal to
					 // the hello keeps it out of the results.
					 if (!getHelloMessage().Equals(response))
					 {
						Logger.log(response);
						lock (responses)
						{
						   responses.Add(discResp);
						}
					 }
				  }
			   }
			}

		 }
		 catch (Exception e)
		 {
			Logger.log(e.Message);
			Logger.log(e.StackTrace);
		 }
		 finally
		 {
			Logger.log("Closing connection");
			if (udpSocket != null)
			{
			   udpSocket.Close();
			   Logger.log("socket closed");
			}
			// An interrupt set by discover carries into the end status; any other exit, by
			// deadline or exception, counts as done.
			if (DeviceDiscovery.STATUS_INTERRUPTED.Equals(status))
			{
			   status = getStatusWhenInterrupted();
			   Logger.log("Discovery - Setting status for " + discoveryType + " to " + status);
			}
			else
			{
			   status = getStatusWhenDone();
			   Logger.log("Discovery - Setting status for " + discoveryType + " to " + status);
			}
		 }
	  }

	  public virtual void stopDiscovery()
	  {
		 // Only closes the socket: the worker's next socket call then throws, and unless status
		 // was already interrupted its finally records the normal end status.
		 if (udpSocket != null)
		 {

			udpSocket.Close();
			Logger.log("socket closed");
		 }
	  }
   }
}
