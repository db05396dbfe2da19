/*
 * Envelope for a discovery result, serialized to JSON for callers. It carries a status of final or
 * intermediate, a count of treated devices, a total, and the device list. The constructor creates
 * the list so buildResponse can add to it directly.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
namespace GarneLio
{
   [DataContract]
   public class Response
   {

	  private string _status;
	  private int _current;
	  private int _total;
	  private List<Device> _devices;

	  public Response()
	  {
		 this.devices = new List<Device>();
	  }

	  [DataMember()]
	  public string status
	  {
		 get
		 {
			return _status;
		 }
		 set
		 {
			this._status = value;
		 }
	  }
	  [DataMember()]
	  public int current
	  {
		 get
		 {
			return _current;
		 }
		 set
		 {
			this._current = value;
		 }
	  }
	  [DataMember()]
	  public int total
	  {
		 get
		 {
			return _total;
		 }
		 set
		 {
			this._total = value;
		 }
	  }
	  [DataMember()]
	  public List<Device> devices
	  {
		 get
		 {
			return _devices;
		 }
		 set
		 {
			this._devices = value;
		 }
	  }

	  public string SerializeJSon()
	  {
		 try
		 {
			MemoryStream stream = new MemoryStream();
			DataContractJsonSerializer ser = new DataContractJsonSerializer(this.GetType());
			ser.WriteObject(stream, this);
			// Decoded byte by byte as ISO-8859-1, as in Device; a serialization failure is logged
			// and gives null.
			String json = Encoding.GetEncoding("ISO-8859-1").GetString(stream.ToArray());
			stream.Close();
			return json;
		 }
		 catch (System.Exception ex)
		 {
			Logger.log(ex.Message);
			return null;
		 }
	  }
   }

}
