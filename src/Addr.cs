/*
 * Holds an endpoint as an ip string and a ushort port, parsed from and printed as "ip:port" and
 * sent over the net streams ip first, then port.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;

namespace jalberio
{
		public class Addr
		{
				
				public string ip="";
				public ushort port;
				
				public Addr()
				{}
				
				public Addr(string ip , ushort port)
				{ 
						this.ip = ip;
						this.port = port;
				}
				
				public Addr( string addr )
				{
						string[] vec = addr.Split(new char[]{':'});
						
						if(vec.Length>0)
						{
								this.ip = vec[0];
						}
						
						if(vec.Length>1)
						{
								// ushort.Parse throws on non-digits or on values above 65535; with
								// no colon the port stays 0, which IsValid rejects.
								this.port = ushort.Parse(vec[1]);
						}
				}

				public void Read(	NetInStream ins )
				{
						ins.Read(out ip);
						ins.Read(out port);
				}

				public void Write(	NetOutStream os )
				{
						os.Write( ip);
						os.Write( port );
				}

				public bool IsValid()
				{
						return (ip.Length>0 && port!=0);
				}
				
				public override string ToString()
				{
						return ip + ":" +port;
				}
				
				public bool Equals( Addr addr )
				{
						// A null argument throws NullReferenceException.
						return ip.Equals(addr.ip) && port == addr.port;
				}
		} // endof class Addr
} // endof namespace
