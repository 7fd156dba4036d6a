/*
 * Maps a hash of a type's short name to that type, and creates instances from the hash through
 * Activator, which needs a public parameterless constructor.
 */
using System;
using System.Collections.Generic;

namespace jalberio
{
		// 按类型名的hash64(即Executor写在异常前的id)创建对象
		public class ProtobufFactory
		{
				public static ProtobufFactory Instance
				{
						get{ return _instance; }
				}

				static ProtobufFactory _instance = new ProtobufFactory();

				Dictionary<ulong,Type>		types_ = new Dictionary<ulong, Type>();

				public void RegisterFactory(Type type)
				{
						// Type.Name omits the namespace, so two types with the same name collide
						// and the second registration throws.
						ulong id = Hash.hash64(type.Name);
						if(types_.ContainsKey(id))
						{
								throw new ExceptionProtobufFactoryAlreadyRegistered(type.Name);
						}
						types_.Add(id, type);
				}

				public object CreateProtobuf(ulong id)
				{
						Type type = null;
						if(!types_.TryGetValue(id, out type))
						{
								throw new ExceptionProtobufFactoryNotFound(id);
						}
						return Activator.CreateInstance(type);
				}
		} // endof class ProtobufFactory
} // endof namespace
