/*
 * Runs SSDP discovery: the hello is an M-SEARCH for all services sent to the standard multicast
 * group, and each reply is reduced to its LOCATION URL. A second thread, runMediaCheck, fetches
 * each new URL over HTTP and stores the result as a Device in mediaInfo, keyed by URL. The
 * broadcast thread ends with a broadcast_* status, after which the checker finishes the remaining
 * URLs and sets done. Both threads and buildResponse share responses and mediaInfo under the lock
 * on responses.
 */
using System;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Threading;
using System.Text.RegularExpressions;
namespace GarneLio
{
   public class DlnaDiscovery : DeviceDiscovery
   {
	  /// <summary>
	  /// Keyed by location URL; changed only while holding the lock on responses.
	  /// </summary>
	  public Dictionary<String, Device> mediaInfo = new Dictionary<String, Device>();
	  /// <summary>
	  /// Counts failed fetches per location; only the checker thread touches it, so it takes no
	  /// lock.
	  /// </summary>
	  public Dictionary<String, int> failureMap = new Dictionary<String, int>();
	  Thread mediaCheckerThread;
	  HttpClient mediaInfoClient;

	  private static String PAT_LOCATION = ".*LOCATION:\\s*([^\\s\\r\\n]*).*";
	  private static Regex rgxLocation = new Regex(PAT_LOCATION, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Multiline);


	  /// <summary>
	  /// 47581 is the local port bound for replies; SSDP responders answer to the sender's port.
	  /// </summary>
	  public DlnaDiscovery(int discoveryTime) : base("239.255.255.250", 1900, 47581, discoveryTime)
	  {
		 this.discoveryType = "dlna";
	  }

	  protected override String getHelloMessage()
	  {
		 return "M-SEARCH * HTTP/1.1\r\nHOST:" + groupAddress + ":" + port + "\r\nMAN:\"ssdp:discover\"\r\nMX:3\r\nST:ssdp:all\r\n\r\n";
	  }

	  protected override String getStatusWhenDone()
	  {
		 return STATUS_BR_DONE;
	  }

	  protected override String getStatusWhenInterrupted()
	  {
		 return STATUS_BR_INTERRUPTED;
	  }

	  public override string buildResponse()
	  {
		 Response resp = new Response();

		 lock (responses)
		 {
			foreach (Device dev in mediaInfo.Values)
			{
			   resp.devices.Add(dev);
			}

			// Final only when there is at least one reply and every reply's location has an entry;
			// e.g. 3 replies with 2 treated gives intermediate, current 2, total 3.
			resp.status = ((mediaInfo.Count == responses.Count) && (responses.Count > 0)) ? "final" : "intermediate";

			resp.current = mediaInfo.Count;
			resp.total = responses.Count;
		 }
		 return resp.SerializeJSon();
	  }

	  protected override string parseResponse(string response)
	  {
		 String loc = null;
		 Match m = rgxLocation.Match(response);
		 // Replies without a LOCATION header yield null.
		 if (m.Success && m.Groups.Count == 2)
		 {
			loc = m.Groups[1].Value;
		 }
		
		 return loc;
	  }

	  public override void discover()
	  {
		 // a checker still treating the last discovery's locations would run beside the new one
		 if (mediaCheckerThread != null)
		 {
			mediaCheckerThread.Abort();
		 }
		 base.discover();
		 // The checker starts right after the broadcast thread and runs beside it.
		 mediaCheckerThread = new Thread(new ThreadStart(this.runMediaCheck));
		 mediaCheckerThread.Start();
	  }

	  public override void stopDiscovery()
	  {
		 base.stopDiscovery();
		 if (mediaCheckerThread != null)
		 {
			mediaCheckerThread.Abort();
		 }
	  }

	  void runMediaCheck()
	  {
		 // The 5 s wait lets replies gather before the first pass; clearing mediaInfo drops the
		 // previous run's devices.
		 Thread.Sleep(5000);
		 lock (responses)
		 {
			mediaInfo.Clear();
		 }
		 // Runs until done or either interrupt status. broadcast_done alone does not stop it, so
		 // locations that arrived late in the broadcast still get checked.
		 while (!DeviceDiscovery.STATUS_DONE.Equals(status) && !DeviceDiscovery.STATUS_BR_INTERRUPTED.Equals(status) && !DeviceDiscovery.STATUS_INTERRUPTED.Equals(status))
		 {

			Logger.log("MediaInfoChecker - Current status " + status);
			String location = null;
			lock (responses)
			{
			   Logger.log("MediainfoChecker - " + responses.Count + " responses, " + mediaInfo.Count + " locations treated");
			   // Picks the first reply whose location has no entry, in set order. Only one
			   // location is fetched per pass, and the fetch happens outside the lock so slow HTTP
			   // does not block the broadcast thread or buildResponse.
			   foreach (DiscoveryResponse dresp in responses)
			   {
				  if (mediaInfo.ContainsKey(dresp.response))
				  {
					 continue;
				  }
				  location = dresp.response;
				  Logger.log("MediainfoChecker - location " + location);
				  break;
			   }
			}
			if (location != null)
			{
			   // found some location not in mediaInfo table
			   // let's find some media info
			   Logger.log("MediainfoChecker - No info found for location " + location);
			   String strInfo = null;
			   try
			   {
				  strInfo = getMediaInfo(location);
			   }
			   catch (ThreadInterruptedException iex)
			   {
				  Logger.log(iex.Message);
			   }
			   catch (System.Exception ex)
			   {
				  Logger.log(ex.Message);
			   }
			   Device device = new Device();
			   device.location = location;
			   if (strInfo == null)
			   {
				  Logger.log("MediainfoChecker - No info found for location " + location);
				  int failureCount;
				  // Two tries per location. The first failure records 1, so the location is picked
				  // again on the next pass. The second failure raises the count to 2, and the
				  // device is then stored without info so the location counts as treated.
				  if (failureMap.TryGetValue(location, out failureCount))
				  {
					 failureCount = failureCount + 1;
					 if (failureCount > 1)
					 {
						Logger.log("MediainfoChecker - giving up for location " + location);
						lock (responses)
						{
						   this.mediaInfo.Add(location, device);
						}
					 }
					 else
					 {
						Logger.log("MediainfoChecker - adding failure for location " + location);
						this.failureMap[location] = failureCount;
					 }
				  }
				  else
				  {
					 Logger.log("MediainfoChecker - adding failure for location " + location);
					 this.failureMap[location] = 1;
				  }
			   }
			   else
			   {
				  Logger.log("MediainfoChecker - location " + location + " treated");
				  device.info = strInfo;
				  lock (responses)
				  {
					 // Replaces any earlier entry for this location.
					 if (this.mediaInfo.ContainsKey(location))
					 {
						this.mediaInfo.Remove(location);
					 }
					 this.mediaInfo.Add(location, device);
				  }
				  Logger.log("MediainfoChecker - discovered " + mediaInfo.Count + "/" + responses.Count);
			   }
			}
			else
			{
			   Logger.log("Nothing found");
			   // Nothing left to fetch: once the broadcast stage has ended, the checker declares
			   // the whole discovery done; otherwise it waits 3 s for more replies.
			   if (DeviceDiscovery.STATUS_BR_DONE.Equals(this.status) || DeviceDiscovery.STATUS_BR_INTERRUPTED.Equals(this.status))
			   {
				  Logger.log("MediaInfoChecker - Interrupted, quitting MediaInfoChecker");
				  this.status = DeviceDiscovery.STATUS_DONE;
				  Logger.log("MediaInfoChecker - Setting status for " + discoveryType + " to " + status);
			   }
			   else
			   {
				  Logger.log("MediaInfoChecker - Put to sleep");
				  Thread.Sleep(3000);
			   }
			}
		 }
		 Logger.log("MediaInfoChecker finished - Current status " + status);
	  }

	  HttpClient getHttpClient()
	  {
		 // One HttpClient is created on first use and reused for every fetch.
		 if (mediaInfoClient == null)
		 {
			mediaInfoClient = new HttpClient();
		 }
		 return mediaInfoClient;
	  }

	  String getMediaInfo(String location)
	  {
		 Logger.log("getMediaInfo - start " + location);
		 HttpClient client = getHttpClient();
		 try
		 {
			// Blocks until the request completes; a failure surfaces as an exception from Result
			// and is caught below, returning null.
			HttpResponseMessage response = client.GetAsync(location).Result;
			// A non-success status code also yields null, which the checker counts as a failure.
			if (response.IsSuccessStatusCode)
			{
			   try
			   {
				  byte[] content = response.Content.ReadAsByteArrayAsync().Result;
				  Logger.log("getMediaInfo - finish " + location);
				  return System.Text.Encoding.UTF8.GetString(content);
			   }
			   catch (System.Exception ex)
			   {
				  Logger.log("getMediaInfo - exception occurred reading response");
				  Logger.log(ex.StackTrace);
			   }

			}
		 }
		 catch (System.Exception ex)
		 {
			Logger.log("getMediaInfo - exception occurred getting response");
			Logger.log(ex.Message);
		 }

		 Logger.log("getMediaInfo - finish " + location);
		 return null;
	  }
   }
}
