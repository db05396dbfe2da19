/*
 * Holds one reply (the sender's address, port and parsed text), with value equality over all three
 * so DeviceDiscovery's HashSet keeps duplicates once.
 */
namespace GarneLio
{

   public class DiscoveryResponse
   {

	  private string _ip;

	  private int _port;

	  private string _response;

	  public string ip
	  {
		 get
		 {
			return _ip;
		 }
		 set
		 {
			this._ip = value;
		 }
	  }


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


	  public string response
	  {
		 get
		 {
			return _response;
		 }
		 set
		 {
			this._response = value;
		 }
	  }

	  public DiscoveryResponse(string ip, int port, string response)
	  {
		 this.ip = ip;
		 this.port = port;
		 this.response = response;
	  }

	  public override bool Equals(object obj)
	  {
		 DiscoveryResponse other = obj as DiscoveryResponse;
		 return other != null && ip == other.ip && port == other.port && response == other.response;
	  }

	  public override int GetHashCode()
	  {
		 return (ip + ":" + port + ":" + response).GetHashCode();
	  }

   }
}
