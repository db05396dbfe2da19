/*
 * Fixed version code and name, sent inside NetworkInfo's serialized data.
 */
using System;
using System.Runtime.Serialization;
namespace GarneLio
{
	[DataContract]
	public class Version
	{
		public Version ()
		{
			this.code = "2.14";
			this.name = "2.14";
		}
		
		[DataMember]
		public String code;
		[DataMember]
		public String name;
	}
}
