/*
 * A serializable record that ties an identity and interface name to an address list. The
 * ProtoMember tags fix field numbers regardless of declaration order.
 */
using System;
using System.Collections.Generic;

namespace jalberio
{
	public class Location
	{
		[ProtoMember(1)]
		public Int64 identity;
		[ProtoMember(4)]
		public bool outer;
		[ProtoMember(2)]
		public string interface_name = "";
		[ProtoMember(3)]
		public List<Addr> addrs = new List<Addr>();

		public  Location()
		{}

		public Location(Int64 id, string inf_name)
		{
			identity = id;
			interface_name = inf_name;
		}
	}
}
