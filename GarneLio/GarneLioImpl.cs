/*
 * Runs a local web service that relays text commands from browser requests to TCP endpoints and
 * wraps each answer as a script call named by the caller's callback parameter. Main hosts the
 * service and blocks until a console line is entered. dalvivan keeps one TcpClient per host:port
 * key in a static dictionary shared across requests, so a connection left open by one call can be
 * reused by the next. The discovery methods share a second static dictionary holding one
 * DeviceDiscovery per kind, so the object started by an init call is the one a later results call
 * reads from.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections.Generic;

namespace GarneLio
{
    public class GarneLioImpl : IGarneLio
    {
        /// <summary>
        /// Each template has a single ? that Replace swaps for the payload; prefixed with the
        /// callback this yields e.g. cb({'result':'OK'}).
        /// </summary>
        private static string CALLBACK_TEMPLATE = "(?)";
        private static string RESP_TEMPLATE = "({'result':'?'})";
        private static string ERROR_TEMPLATE = "({'error':'?'})";

        /// <summary>
        /// Accepted values of discoveryMode: init starts a discovery, results asks for what it has
        /// gathered.
        /// </summary>
        private static string DISCOVERY_INIT = "init";
        private static string DISCOVERY_RESPONSE = "results";

        /// <summary>
        /// Keys into deviceDiscoveries, one per discovery kind.
        /// </summary>
        private static string DISCOVERY_GC = "gc";
        private static string DISCOVERY_DLNA = "dlna";

        /// <summary>
        /// Text exchanged with the TCP peer is ISO-8859-1, one byte per char; dalvivan, getinfo and
        /// callback errors answer in UTF-8, discovery answers in ISO-8859-1.
        /// </summary>
        private static Encoding iso_8859_1 = Encoding.GetEncoding("iso-8859-1");
        private static Encoding utf_8 = Encoding.UTF8;

        // the callback is answered as script, so it may only name a function
        private static Regex rgxCallback = new Regex("^[A-Za-z0-9_$.]*$");

        private static Dictionary<string, TcpClient> clients = new Dictionary<string, TcpClient>();

        /// <summary>
        /// Created on first request per kind, so the discoveryTime of that first request is the one
        /// kept.
        /// </summary>
        private static Dictionary<string, DeviceDiscovery> deviceDiscoveries = new Dictionary<string, DeviceDiscovery>();

        public GarneLioImpl()
        {

        }

        public static void Main(string[] args)
        {
            int port = DalviVanRegistry.GetPort();
            string url = "http://localhost:" + port + "/";

            Logger.log("Starting GarneLio at " + url);

            Type serviceType = typeof(GarneLioImpl);

            // Each operation answers GET at its method name under the base address, with
            // parameters taken from the query string.
            WebServiceHost host = new WebServiceHost(serviceType, new Uri(url));

            ServiceEndpoint ep = host.AddServiceEndpoint(typeof(IGarneLio), new WebHttpBinding(), "");

            host.Open();

            Logger.log("GarneLio started");

          
            string manageUrl = DalviVanRegistry.GetUrl();
            System.Diagnostics.Process.Start(manageUrl);

            // Blocks until Enter is pressed; only then is the host closed.
            Console.ReadLine();

            host.Close();

            Logger.log("service started");
        }


        /// <summary>
        /// Without a callback the command is only sent and the result text stays OK; with one, the
        /// reply is read back. A null ip or port 0 falls back to the registry values and timeout 0
        /// becomes 100 ms. Success and failure both answer as callback({'result':'...'}), a failure
        /// carrying the exception message.
        /// </summary>
        public Stream dalvivan(string ip, int port, string command, string callback, bool keepOpen, int timeout)
        {
            string response = "OK";
            TcpClient client = null;
            Stream stream = null;
            bool errorOccured = false;
            Logger.log("Received request for ");
            Logger.log("ip : " + ip);
            Logger.log("port : " + port);
            Logger.log("callback : " + callback);
            Logger.log("command : " + command);
            Logger.log("timeout : " + timeout);
            // A null callback is allowed and yields a bare ({'result':...}); the regex also
            // accepts an empty string.
            if (callback != null && !rgxCallback.IsMatch(callback))
                return new MemoryStream(utf_8.GetBytes(ERROR_TEMPLATE.Replace("?", "invalid callback")));

            try
            {
                //necessary conversions if characters are extended ascii
                string cmdString = buildCommand(command);

                Logger.log("Converted command " + cmdString);

                if (ip == null)
                {
                    ip = DalviVanRegistry.GetExtIp();
                }

                if (port == 0)
                {
                    port = DalviVanRegistry.GetExtPort();
                }

                if (timeout == 0)
                {
                    timeout = 100;
                }

                // A cached client whose GetStream throws is reconnected in place, and if that also
                // fails it is replaced by a new TcpClient under the same key; neither reconnect is
                // bounded by the timeout.
                if (clients.ContainsKey(ip + ":" + port))
                {
                    Logger.log("Reusing connection");

                    client = clients[ip + ":" + port];
                    try
                    {
                        stream = client.GetStream();

                    }
                    catch (Exception e)
                    {
                        try
                        {
                            Logger.log("Ouch, still need to reconnect");
                            Logger.log(e.Message);
                            client.Connect(ip, port);

                        }
                        catch (Exception e2)
                        {
                            Logger.log("Ouch, need to create a new connection");
                            Logger.log(e2.Message);
                            client.Close();
                            client = new TcpClient(ip, port);
                            clients[ip + ":" + port] = client;
                        }

                        stream = client.GetStream();
                    }
                }
                else
                {
                    Logger.log("Creating a new connection");

                    client = new TcpClient();
                    client.SendTimeout = timeout;
                    client.ReceiveTimeout = timeout;

                    // A connect that does not finish within the timeout throws here; the outer
                    // catch then flags the error and the finally closes the client, while Remove
                    // finds no key because Add was never reached.
                    bool connected = client.ConnectAsync(ip, port).Wait(timeout);

                    if (!connected)
                        throw new TimeoutException();

                    clients.Add(ip + ":" + port, client);
                    stream = client.GetStream();
                }
                
                Logger.log("client started");

                // Set on every request, reused connections included.
                stream.ReadTimeout = timeout;
                stream.WriteTimeout = timeout;

                Logger.log("stream obtained");

                // Neither wrapper is disposed, since disposing either would close the network
                // stream that a kept-open connection still needs.
                StreamReader reader = new StreamReader(stream, iso_8859_1);
                StreamWriter writer = new StreamWriter(stream, iso_8859_1);

                writer.Write(cmdString);
                writer.Flush();

                Logger.log("Command written : " + cmdString);

                if (callback != null)
                {
                    int bytesRead = 0;
                    int totalBytes = 0;
                    char[] globalBuffer = new char[1024];
                    char[] buffer = new char[1024];

                    DateTime start = DateTime.Now;

                    try
                    {
                        // Reads at least once, then sleeps half the timeout and keeps going while
                        // the socket reports pending bytes, so a reply arriving in bursts is
                        // gathered if each burst lands within that pause; with timeout 100 each
                        // round waits 50 ms. A read timeout lands in the catch below and whatever
                        // was gathered is still returned.
                        do
                        {
                            bytesRead = reader.Read(buffer, 0, buffer.Length);

                            // Grows only to the exact size needed, e.g. 1000 chars held plus 100
                            // read gives 1100.
                            if (totalBytes + bytesRead > globalBuffer.Length)
                                Array.Resize(ref globalBuffer, totalBytes + bytesRead);
                            Array.Copy(buffer, 0, globalBuffer, totalBytes, bytesRead);

                            totalBytes += bytesRead;

                            Thread.Sleep(timeout / 2);
                        } while (client.Available > 0);
                    }
                    catch (Exception e)
                    {
                        Logger.log(e.Message);
                    }

                    DateTime end = DateTime.Now;

                    Logger.log("Response time " + (end - start).TotalMilliseconds);
                    Logger.log("Connection status 1 " + client.Connected);

                    string result = new String(globalBuffer, 0, totalBytes);

                    Logger.log("Response : " + result);

                    // Control characters become literal text so the reply fits inside the quoted
                    // result, e.g. PWR followed by a carriage return turns into PWR0x0D.
                    response = result.Replace("\n", "0x0A").Replace("\r", "0x0D").Replace("\f", "0x0C").Replace("\0", "0x00");
                }

            }
            catch (Exception e)
            {
                Logger.log(e.Message);
                Logger.log(e.StackTrace);

                response = e.Message;
                errorOccured  = true;
            }
            finally
            {

                // Errors inside the read loop are swallowed and leave errorOccured false, so such
                // a connection is still cached when keepOpen is set. Any other close drops the
                // key, making the next call connect afresh.
                if (keepOpen && !errorOccured)
                {
                    Logger.log("Keeping connection open");
                    
                }
                else
                {
                    Logger.log("Closing connection");
                    if (stream != null)
                        stream.Close();
                    if (client != null)
                        client.Close();
                    clients.Remove(ip + ":" + port);
                    Logger.log("socket closed");
                }
            }

            // Backslashes are doubled before quotes are escaped so the backslashes added for
            // quotes are not doubled again: it's becomes it\'s, giving cb({'result':'it\'s'}).
            string resp = callback + RESP_TEMPLATE.Replace("?", response.Replace("\\", "\\\\").Replace("'", "\\'"));

            Logger.log("Sending response to client " + resp);

            byte[] data = utf_8.GetBytes(resp);

            return new MemoryStream(data);
        }

        public Stream getinfo(string callback)
        {
            Logger.log("callback : " + callback);
            if (callback != null && !rgxCallback.IsMatch(callback))
                return new MemoryStream(utf_8.GetBytes(ERROR_TEMPLATE.Replace("?", "invalid callback")));

            NetworkInfo networkInfo = NetworkInfo.getNetworkInfo();

            // If serialization fails res is null, and Replace with null removes the ?, so the
            // answer becomes callback().
            string res = SerializeJSon<NetworkInfo>(networkInfo);

            String str = callback + CALLBACK_TEMPLATE.Replace("?", res);

        
            Logger.log("Sending response to client " + str);

            byte[] data = utf_8.GetBytes(str);

            return new MemoryStream(data);

        }

        /// <summary>
        /// discoveryTime matters only when the shared object is first created.
        /// </summary>
        public Stream gcdiscovery(string callback, int discoveryTime, string discoveryMode)
        {
            DeviceDiscovery impl = null;
            if (callback != null && !rgxCallback.IsMatch(callback))
                return new MemoryStream(utf_8.GetBytes(ERROR_TEMPLATE.Replace("?", "invalid callback")));

            if (!deviceDiscoveries.TryGetValue(DISCOVERY_GC, out impl)) {
                impl = new GCDiscovery(discoveryTime);

                deviceDiscoveries.Add(DISCOVERY_GC, impl);
            }

            string response = null;


            if (DISCOVERY_INIT.Equals(discoveryMode))
            {
                impl.discover();

                // CALLBACK_TEMPLATE wraps this again below, so init answers cb(({'result':'ok'})).
                response = RESP_TEMPLATE.Replace("?", "ok");

                

            }
            else if (DISCOVERY_RESPONSE.Equals(discoveryMode))
            {
                response = impl.buildResponse();


  
            }
            else
            {
                response = ERROR_TEMPLATE.Replace("?", "invalid mode");
            }


            String str = callback + CALLBACK_TEMPLATE.Replace("?", response);


            Logger.log("GCDiscovery : Sending response to client ");

            byte[] data = iso_8859_1.GetBytes(str);

            return new MemoryStream(data);

             
        }

        /// <summary>
        /// Same flow as gcdiscovery, but parentheses are added by hand only around the results
        /// text, since the init and error templates already carry their own.
        /// </summary>
        public Stream dlnadiscovery(string callback, int discoveryTime, string discoveryMode)
        {
            DeviceDiscovery impl = null;
            if (callback != null && !rgxCallback.IsMatch(callback))
                return new MemoryStream(utf_8.GetBytes(ERROR_TEMPLATE.Replace("?", "invalid callback")));

            

            if (!deviceDiscoveries.TryGetValue(DISCOVERY_DLNA, out impl))
            {
                impl = new DlnaDiscovery(discoveryTime);

                deviceDiscoveries.Add(DISCOVERY_DLNA, impl);
            }

            string response = null;


            if (DISCOVERY_INIT.Equals(discoveryMode)) {
                impl.discover();

                response = RESP_TEMPLATE.Replace("?", "ok");
            }
            else  if (DISCOVERY_RESPONSE.Equals(discoveryMode))
            { 
                response = "(" + impl.buildResponse() + ")";

                
            }else
            {
                response = ERROR_TEMPLATE.Replace("?", "invalid mode");
            }



            string str = callback+response;


            Logger.log("DlnaDiscovery : Sending response to client ");

            byte[] data = iso_8859_1.GetBytes(str);

            return new MemoryStream(data);
        }

  

        /// <summary>
        /// Percent-decodes the command, logs its bytes in both encodings and returns the decoded
        /// string unchanged. The query string is already decoded once by the host, so %250D arrives
        /// here as %0D and leaves as a carriage return; a char outside Latin-1 is later written by
        /// the ISO-8859-1 writer as ?.
        /// </summary>
        private string buildCommand(string command)
        {

            string cmdString = Uri.UnescapeDataString(command);


            // see http://en.wikipedia.org/wiki/UTF-8

            byte[] utf8Bytes = utf_8.GetBytes(cmdString);

            Logger.log("utf-8 hex bytes : " + BitConverter.ToString(utf8Bytes));

            // see http://en.wikipedia.org/wiki/ISO/IEC_8859-1


            byte[] isoBytes = iso_8859_1.GetBytes(cmdString);

            Logger.log("iso-8859-1 hex bytes : " + BitConverter.ToString(isoBytes));

            return cmdString;

        }


        /// <summary>
        /// Returns the object as JSON text decoded from UTF-8, or null after logging if anything
        /// throws.
        /// </summary>
        public static string SerializeJSon<T>(T t)
        {
            try
            {
                MemoryStream ms = new MemoryStream();
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
                ser.WriteObject(ms, t);
                String jsonString = Encoding.UTF8.GetString(ms.ToArray());
                ms.Close();
                return jsonString;
            }
            catch (Exception ex)
            {
                Logger.log(ex.Message);
                return null;
            }
        }

    }
}
