/*
 * Holds one discovered device (its location, port and info text) as a data contract and turns it
 * into JSON text. DeviceDiscovery.buildResponse fills it from a DiscoveryResponse, while
 * DlnaDiscovery fills the location and, once fetched, the info.
 */
using System.Runtime.Serialization;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System;

namespace GarneLio
{
   [DataContract]
   public class Device
   {
	  private string _info;
	  private int _port;
	  private string _location;

	  public Device()
	  {
	  }

	  [DataMember()]
	  public string info
	  {
		 get
		 {
			return _info;
		 }
		 set
		 {
			this._info = value;
		 }
	  }
	  [DataMember()]
	  public int port
	  {
		 get
		 {
			return _port;
		 }
		 set
		 {
			this._port = value;
		 }
	  }
	  [DataMember()]
	  public string location
	  {
		 get
		 {
			return _location;
		 }
		 set
		 {
			this._location = value;
		 }
	  }

	  public string SerializeJSon()
	  {
		 try
		 {
			MemoryStream stream = new MemoryStream();
			DataContractJsonSerializer ser = new DataContractJsonSerializer(this.GetType());
			ser.WriteObject(stream, this);
			// The serializer writes UTF-8 bytes; decoding them as ISO-8859-1 maps each byte to one
			// character, so ASCII text comes out unchanged.
			String json = Encoding.GetEncoding("ISO-8859-1").GetString(stream.ToArray());
			stream.Close();
			return json;
		 }
		 catch (System.Exception ex)
		 {
			// Failures are logged and yield null instead of throwing.
			Logger.log(ex.Message);
			return null;
		 }
	  }

   }
}
