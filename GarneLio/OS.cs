/*
 * Describes the running OS as a data contract: fixed type and brand, plus platform and version
 * text from Environment.OSVersion, e.g. Win32NT.
 */
using System;
using System.Runtime.Serialization;

namespace GarneLio
{
	[DataContract]
	public class OS
	{
		public OS ()
		{
			this.type = "Windows";
			this.brand = "Microsoft";	
			this.model = System.Environment.OSVersion.Platform+"";
			this.sdk = System.Environment.OSVersion.Version+"";
		}
		
		[DataMember]
		public String type;
		[DataMember]
		public String brand;
		[DataMember]
		public String model;
		[DataMember]
		public String sdk;
	}
}
