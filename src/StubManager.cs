/*
 * Registry from interface name to proxy factory, shared through Instance. Registering a name twice
 * throws, and so does creating a stub for an unregistered name. Otherwise the factory builds the
 * proxy for the given id, as EchoProxyFactory does.
 */
using System.Collections.Generic;

namespace jalberio
{
		public class StubManager
		{
				public static StubManager Instance
				{
						get{ return _instance; }
				}

				static StubManager _instance = new StubManager();

				Dictionary<string,IProxyFactory>	factories_ = new Dictionary<string, IProxyFactory>();

				public void RegisterFactory(string name, IProxyFactory factory)
				{
						if(factories_.ContainsKey(name))
						{
								throw new ExceptionFactoryAlreadyRegistered(name);
						}
						factories_.Add(name, factory);
				}

				public ObjectProxy CreateStub(string name, long id)
				{
						IProxyFactory factory = null;
						if(!factories_.TryGetValue(name, out factory))
						{
								throw new ExceptionFactoryNotFound(name);
						}
						return factory.CreateProxy(id);
				}
		} // endof class StubManager
} // endof namespace
