/*
 * Converts values to and from a compact tagged binary stream and to and from JSON text, choosing
 * the encoding by each value's runtime or declared type. Every binary field starts with a 16-bit
 * descriptor holding a field index and a 4-bit wire tag. The reader checks the tag against the
 * expected type, or skips the payload by tag alone when no field matches. Classes that are neither
 * primitives, containers, ProtoBuffer nor IPair are walked by reflection over their
 * ProtoMemberAttribute fields, with index 0 reserved for the base-class part. Save and Load, and
 * ToJson and FromJson, must stay mirror images: any change to the order or count of what one
 * writes has to be made in the other.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace jalberio
{
/// <summary>
/// Holds no state; every member is static, so one stream can be written or read through any mix of
/// these calls as long as writes and reads follow the same sequence.
/// </summary>
public class Serializer
{
    //---------------------------- inner type define --------------------------
    public enum DataType
    {
        //specail
        Unknown = -1,
        //native
        DataType_VarInt = 1,
        /// <summary>
        /// Data32 and Data64 are fixed-width payloads of 4 and 8 bytes, which is what SkipBuffer
        /// relies on when it jumps over them without knowing the CLR type.
        /// </summary>
        DataType_Data32 = 2,
        DataType_Data64 = 3,
        DataType_String = 4,
        //extend
        DataType_Buffer = 5,
        /// <summary>
        /// A Pair payload is two complete headered fields with indexes 1 and 2, used for Addr and
        /// IPair.
        /// </summary>
        DataType_Pair = 6,
        /// <summary>
        /// Container1 payload: item count, then one item-tag byte only when the count is nonzero,
        /// then the items with no per-item header.
        /// </summary>
        DataType_Container1 = 7,
        DataType_Container2 = 8,
        /// <summary>
        /// ProtoBuffer payload: a field count followed by that many headered fields; every tag
        /// value must fit in the 4 low bits of a descriptor.
        /// </summary>
        DataType_ProtoBuffer = 9,
    }

    //---------------------------- native methods --------------------------
    //desc protocol: [foo][bar]
    //[foo]: high 12bit for field index
    //[bar]: 4bit for data type
    public static UInt16 ParseFieldIndex(UInt16 desc)
    {
        // The descriptor keeps the index in the high 12 bits; for desc 52, shifting right by 4
        // gives index 3.
        return (UInt16)(desc >> 4);
    }

    public static DataType ParseDataType(UInt16 desc)
    {
        // Masking with 0x0F keeps the low nibble; for desc 52 this gives 4, which is
        // DataType_String.
        return (DataType)(desc & (ushort)0x0F);
    }

    static UInt16 BuildFieldDesc(UInt16 index, DataType data_type)
    {
        // The index must stay below 4096: the shifted value is cast to UInt16, so index 4096 would
        // become 65536 and truncate to 0. For index 3 and String, (3 << 4) | 4 gives 52.
        return (UInt16)((index << 4) | (int)data_type);
    }

    /// <summary>
    /// Index -1 is how container items are written: their tag is stored once as a byte for the
    /// whole container, so no per-item descriptor is emitted.
    /// </summary>
    static void SaveTopData(int index, DataType data_type, NetOutStream os)
    {
        //when index is -1, dont need write header
        if ((Int16)index != -1) //warning: index type must be match
        {
            UInt16 desc = BuildFieldDesc((UInt16)index, data_type);
            os.WriteCount(desc);
        }
    }

    /// <summary>
    /// Returns the wire tag that Save would write for a declared type; Save uses it for container
    /// item-tag bytes. Anything not matched earlier falls through to ProtoBuffer, including plain
    /// reflected classes and ObjectProxy subclasses.
    /// </summary>
    public static DataType GetDataType(Type type)
    {
        if (type == typeof(byte)) return DataType.DataType_VarInt;
        if (type == typeof(sbyte)) return DataType.DataType_VarInt;
        if (type == typeof(char)) return DataType.DataType_VarInt;
        if (type == typeof(Int16)) return DataType.DataType_VarInt;
        if (type == typeof(UInt16)) return DataType.DataType_VarInt;
        if (type == typeof(int)) return DataType.DataType_VarInt;
        if (type == typeof(uint)) return DataType.DataType_VarInt;
        if (type == typeof(Int64)) return DataType.DataType_Data64;
        if (type == typeof(UInt64)) return DataType.DataType_Data64;
        if (type == typeof(bool)) return DataType.DataType_VarInt;
        if (type == typeof(float)) return DataType.DataType_Data32;
        if (type == typeof(double)) return DataType.DataType_Data64;
        if (type == typeof(string)) return DataType.DataType_String;
        if (type.IsEnum) return DataType.DataType_VarInt;
        if (type == typeof(Addr)) return DataType.DataType_Pair;
        if (type == typeof(NetBuffer)) return DataType.DataType_Buffer;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) 
            return DataType.DataType_Container1;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            return DataType.DataType_Container2;
        // An IPair that is also a ProtoBuffer is tagged ProtoBuffer, which matches Save, where the
        // ProtoBuffer branch is tested before the IPair branch.
        if (typeof(IPair).IsAssignableFrom(type) && !typeof(ProtoBuffer).IsAssignableFrom(type)) return DataType.DataType_Pair;
        return DataType.DataType_ProtoBuffer;
    }

    /// <summary>
    /// Reads a descriptor, requires its index to equal the expected one, and then discards the
    /// payload according to the tag in that descriptor.
    /// </summary>
    public static void SkipBuffer(int index, NetInStream s)
    {
        UInt16 field_desc = (UInt16)s.ReadCount();
        UInt16 field_index = ParseFieldIndex(field_desc);
        if (index != field_index)
            throw new ExceptionStreamError("skip buffer index " + index + " unespected!", s);
        DataType data_type = ParseDataType(field_desc);
        SkipBuffer(data_type, s);
    }

    /// <summary>
    /// Consumes exactly the bytes that Save writes for a tag, with no type information, so an
    /// unknown field can be passed over and the stream stays aligned for the next field.
    /// </summary>
    public static void SkipBuffer(DataType data_type, NetInStream ins)
    {
        switch (data_type)
        {
            case DataType.DataType_VarInt:
                ins.ReadCount();
                break;
            case DataType.DataType_Data32:
                ins.Skip(4);
                break;
            case DataType.DataType_Data64:
                ins.Skip(8);
                break;
            case DataType.DataType_String:
                {
                    int strsize = (int)ins.ReadCount();
                    ins.Skip(strsize);
                } break;
            case DataType.DataType_Buffer:
                {
                    int bufsize = (int)ins.ReadCount();
                    ins.Skip(bufsize);
                } break;
            // A Pair holds two headered sub-fields, so each is skipped with its own index check.
            case DataType.DataType_Pair:
                {
                    SkipBuffer(1, ins);
                    SkipBuffer(2, ins);
                } break;
            // The item-tag byte is present only for a nonzero count, the same rule the writer
            // follows.
            case DataType.DataType_Container1:
                {
                    uint count = (uint)ins.ReadCount();
                    if (count != 0)
                    {
                        //read item data type
                        byte item_data_type;
                        ins.Read(out item_data_type);

                        for (int i = 0; i < count; i++)
                        {
                            SkipBuffer((DataType)item_data_type, ins);
                        }
                    }
                } break;
            case DataType.DataType_Container2:
                {
                    uint count = (uint)ins.ReadCount();
                    if (count != 0)
                    {
                        //read item data type
                        byte item_data_type0;
                        ins.Read(out item_data_type0);
                        byte item_data_type1;
                        ins.Read(out item_data_type1);

                        for (int i = 0; i < count; i++)
                        {
                            SkipBuffer((DataType)item_data_type0, ins);
                            SkipBuffer((DataType)item_data_type1, ins);
                        }
                    }
                } break;
            // Each nested field carries its own descriptor. A base-class field 0 is itself a
            // ProtoBuffer payload, so the recursion covers it. A count that reads back as -1 (a
            // null object) runs the loop zero times.
            case DataType.DataType_ProtoBuffer:
                {
                    int size = (int)ins.ReadCount();
                    for (int i = 0; i < size; i++)
                    {
                        DataType sub = ParseDataType((UInt16)ins.ReadCount());
                        SkipBuffer(sub, ins);
                    }
                } break;
            default:
                throw new ExceptionStreamError("skip buffer data_type " + data_type + " unespected!", ins);
        }
    }

    /// <summary>
    /// Searches only fields declared directly on the type, public or not, for a
    /// ProtoMemberAttribute with the given index. It returns the first match in GetFields order and
    /// reports that attribute's binary and json flags through the ref parameters. It returns null
    /// when no field has the index. Only the exact attribute type counts, not subclasses of it.
    /// </summary>
    public static FieldInfo GetProperty(Type type, UInt16 index, ref bool binary, ref bool json)
    {
        FieldInfo[] fis = type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        for (int i = 0; i < fis.Length; ++i)
        {
            object[] atts = fis[i].GetCustomAttributes(false);
            for (int j = 0; j < atts.Length; ++j)
            {
                if (atts[j].GetType() == typeof(ProtoMemberAttribute))
                {
                    ProtoMemberAttribute pma = (ProtoMemberAttribute)atts[j];
                    if (pma != null && pma.getIndex() == index)
                    {
                        binary = pma.getBinary();
                        json = pma.getJson();
                        return fis[i];
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Starts from default(T): for reference types this is null, so Load creates a fresh instance;
    /// for value types it is the boxed default.
    /// </summary>
    public static T Load<T>(NetInStream s, int index)
    {
        object o = default(T);
        Load(s, index, typeof(T), ref o);
        return (T)o;
    }

    //load
    public static void Load(NetInStream s, int index, Type type, ref object o)
    {
        // The first value read is the descriptor, and its index has to equal the caller's expected
        // index or reading stops with an exception.
        UInt16 field_desc = (UInt16)s.ReadCount();
        UInt16 field_index = ParseFieldIndex(field_desc);
        if (index != field_index)
            throw new ExceptionStreamError("type " + type.Name + " index " + index + " unespected!", s);
        DataType data_type = ParseDataType(field_desc);
        Load(s, data_type, type, ref o);
    }

    /// <summary>
    /// Decodes one payload whose descriptor has already been read. The branch order matters and
    /// mirrors Save: exact primitives, then enum, Addr, NetBuffer, direct ObjectProxy subclasses,
    /// Dictionary, List, ProtoBuffer, IPair, and finally reflection. Each branch first requires the
    /// tag Save would have written for that type.
    /// </summary>
    public static void Load(NetInStream s, DataType data_type, Type type, ref object o)
    {
        if (type == typeof(byte))
        {
            if (data_type != DataType.DataType_VarInt)
                throw new ExceptionStreamError("type " + type.Name + " data_type " + data_type + " unespected!", s);
            o = (byte)s.ReadCount();
        }
        else if (type == typeof(sbyte))
        {
            if (data_type != DataType.DataType_VarInt)
                throw new ExceptionStreamError("type " + type.Name + " data_type " + data_type + " unespected!", s);
            o = (sbyte)s.ReadCount();
        }
        else if (type == typeof(char))
        {
            if (data_type != DataType.DataType_VarInt)
                throw new ExceptionStreamError("type " + type.Name + " data_type " + data_type + " unespected!", s);
            o = (char)s.ReadCount();
        }
        else if (type == typeof(Int16))
        {
            if (data_type != DataType.DataType_VarInt)
                throw new ExceptionStreamError("type " + type.Name + " data_type " + data_type + " unespected!", s);
            o = (Int16)s.ReadCount();
        }
        else if (type == typeof(UInt16))
        {
            if (data_type != DataType.DataType_VarInt)
                throw new ExceptionStreamError("type " + type.Name + " data_type " + data_type + " unespected!", s);
            o = (UInt16)s.ReadCount();
        }
        else if (type == typeof(int))
        {
            if (data_type != DataType.DataType_VarInt)
                throw new ExceptionStreamError("type " + type.Name + " data_type " + data_type + " unespected!", s);
            o = (int)s.ReadCount();
        }
        else if (type == typeof(uint))
        {
            if (data_type != DataType.DataType_VarInt)
                throw new ExceptionStreamError("type " + type.Name + " data_type " + data_type + " unespected!", s);
            o = (uint)s.ReadCount();
        }
        else if (type == typeof(Int64))
        {
            if (data_type != DataType.DataType_Data64)
                throw new ExceptionStreamError("type " + type.Name + " data_type " + data_type + " unespected!", s);
            Int64 v = 0;
            s.Read(out v);
            o = v;
        }
        else if (type == typeof(UInt64))
        {
            if (data_type != DataType.DataType_Data64)
                throw new ExceptionStreamError("type " + type.Name + " data_type " + data_type + " unespected!", s);
            UInt64 v = 0;
            s.Read(out v);
            o = v;
        }
        else if (type == typeof(bool))
        {
            if (data_type != DataType.DataType_VarInt)
                throw new ExceptionStreamError("type " + type.Name + " data_type " + data_type + " unespected!", s);
            // Only a count of exactly 1 reads back as true; Save writes 1 or 0.
            o = (s.ReadCount() == 1) ? true : false;
        }
        else if (type == typeof(float))
        {
            if (data_type != DataType.DataType_Data32)
            {
                throw new ExceptionStreamError("type " + type.Name + " data_type " + data_type + " unespected!", s);
            }
            float v = 0;
            s.Read(out v);
            o = v;
        }
        else if (type == typeof(double))
        {
            if (data_type != DataType.DataType_Data64)
                throw new ExceptionStreamError("type " + type.Name + " data_type " + data_type + " unespected!", s);
            double v = 0;
            s.Read(out v);
            o = v;
        }
        else if (type == typeof(string))
        {
            if (data_type != DataType.DataType_String)
                throw new ExceptionStreamError("type " + type.Name + " data_type " + data_type + " unespected!", s);
            string v;
            s.Read(out v);
            o = v;
        }
        else if (type.IsEnum)
        {
            if (data_type != DataType.DataType_VarInt)
                throw new ExceptionStreamError("type " + type.Name + " data_type " + data_type + " unespected!", s);
            // Searches the declared enum members for one whose integer value matches. If none
            // matches, o keeps whatever value it came in with.
            int v = (int)s.ReadCount();
            Array values = Enum.GetValues(type);
            foreach (object tv in values)
            {
                if (Convert.ToInt32(tv) == v)
                {
                    o = tv;
                    break;
                }
            }
        }
        else if (type == typeof(Addr))
        {
            if (data_type != DataType.DataType_Pair)
                throw new ExceptionStreamError("type " + type.Name + " data_type " + data_type + " unespected!", s);
            // Reads the two headered sub-fields in the order Save writes them: index 1 is the ip
            // string and index 2 the UInt16 port.
            Addr v = new Addr();
            object t;
            t = null; Load(s, 1, typeof(string), ref t); v.ip = (string)t;
            t = null; Load(s, 2, typeof(UInt16), ref t); v.port = (UInt16)t;
            o = v;
        }
        else if (type == typeof(NetBuffer))
        {
            if (data_type != DataType.DataType_Buffer)
                throw new ExceptionStreamError("type " + type.Name + " data_type " + data_type + " unespected!", s);
            NetBuffer v = null;
            s.Read(out v);
            o = v;
        }
        else if (type.BaseType == typeof(ObjectProxy))
        {
            // Only classes whose immediate base is ObjectProxy take this path; deeper descendants
            // fall through to later branches.
            if (data_type != DataType.DataType_ProtoBuffer)
                throw new ExceptionStreamError("type " + type.Name + " data_type " + data_type + " unespected!", s);
            // Save always writes a field count of 2 for proxies, so any other count means the
            // stream is out of step.
            if (s.ReadCount() != 2)
                throw new ExceptionStreamError("type " + type.Name + " data_type " + data_type + " invalid count!", s);

            object t;
            t = null; Load(s, 1, typeof(int), ref t);
            object l = null; Load(s, 2, typeof(Location), ref l);
            // The proxy is not filled in place; a new one is built from the proxy type number and
            // Location through System.Instance.CreateProxy.
            o = System.Instance.CreateProxy((int)t, (Location)l);
        }
        else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
        {
            // The generic arguments give the CLR key and value types, while the tag bytes read
            // below give their wire tags.
            Type[] pts = type.GetGenericArguments();
            if (data_type != DataType.DataType_Container2)
                throw new ExceptionStreamError("type " + type.Name + " data_type " + data_type + " unespected!", s);
            uint count = (uint)s.ReadCount();
            IDictionary v = (IDictionary)Activator.CreateInstance(type);
            // An empty dictionary has no tag bytes after its count, so they are read only when
            // items follow.
            if (count != 0)
            {
                //read item data type
                byte item_data_type0;
                s.Read(out item_data_type0);
                byte item_data_type1;
                s.Read(out item_data_type1);

                for (int i = 0; i < count; i++)
                {
                    object key = null;
                    Load(s, (DataType)item_data_type0, pts[0], ref key);
                    object val = null;
                    Load(s, (DataType)item_data_type1, pts[1], ref val);
                    // IDictionary.Add on a Dictionary throws when a key repeats, so a stream with
                    // duplicate keys fails here.
                    v.Add(key, val);
                }
            }
            o = v;
        }
        else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            // Lists follow the same layout as dictionaries but with a single item-tag byte.
            Type[] pts = type.GetGenericArguments();
            if (data_type != DataType.DataType_Container1)
                throw new ExceptionStreamError("type " + type.Name + " data_type " + data_type + " unespected!", s);
            uint count = (uint)s.ReadCount();
            IList v = (IList)Activator.CreateInstance(type);
            if (count != 0)
            {
                //read item data type
                byte item_data_type;
                s.Read(out item_data_type);

                for (int i = 0; i < count; i++)
                {
                    object item = null;
                    Load(s, (DataType)item_data_type, pts[0], ref item);
                    v.Add(item);
                }
            }
            o = v;
        } 
        else if (typeof(ProtoBuffer).IsAssignableFrom (type))
        {
            if (data_type != DataType.DataType_ProtoBuffer)
                throw new ExceptionStreamError("type " + type.Name + " data_type " + data_type + " unespected!", s);
            // An existing object is reused and filled by its own Load, so callers that pass a
            // current field value keep that instance.
            if (o == null)
            {
                o = Activator.CreateInstance(type);
            }
            ((ProtoBuffer)o).Load(s);
        }
        else if (typeof(IPair).IsAssignableFrom(type))
        {
            if (data_type != DataType.DataType_Pair)
                throw new ExceptionStreamError("type " + type.Name + " data_type " + data_type + " unespected!", s);
            // Key and value are loaded with the pair's current contents as starting objects, so
            // nested objects can be filled in place.
            if (o == null)
                o = Activator.CreateInstance(type);
            IPair pair = (IPair)o;
            object t;
            // keyType and valueType come from the pair instance, which is why the instance has to
            // exist before its fields are read.
            t = pair.key; Load(s, 1, pair.keyType, ref t); pair.key = t;
            t = pair.value; Load(s, 2, pair.valueType, ref t); pair.value = t;
        }
        else
        {
            //proto
            if (data_type != DataType.DataType_ProtoBuffer)
                throw new ExceptionStreamError("type " + type.Name + " data_type " + data_type + " unespected!", s);
            // A count of -1 marks a null object written by Save. The result is then null and the
            // loop below runs zero times.
            int count = (int)s.ReadCount();
            if (count != -1)
            {
                // An existing object is kept so that a base-class pass and the field loads all
                // fill the same instance.
                if (o == null) o = Activator.CreateInstance(type);
            }
            else
            {
                o = null;
            }
            for (int i = 0; i < count; i++)
            {
                UInt16 field_desc = (UInt16)s.ReadCount();
                UInt16 field_index = Serializer.ParseFieldIndex(field_desc);
                DataType field_data_type = Serializer.ParseDataType(field_desc);
                bool ok = true;
                // Field 0 carries the base-class part. It is loaded into the same object with
                // type.BaseType, so that recursion fills the inherited fields.
                if (field_index == 0)
                {
                    //base class
                    Load(s, field_data_type, type.BaseType, ref o);
                }
                else
                {
                    //property class
                    bool binary = false;
                    bool json = false;
                    // Fields are looked up by their wire index, not by position, so their order on
                    // the wire does not need to match the declaration order.
                    FieldInfo field = GetProperty(type, field_index, ref binary, ref json);
                    if (field == null)
                    {
                        ok = false;
                    }
                    else if (binary)
                    {
                        // A binary field is a Buffer payload that holds a complete inner stream.
                        // Inside it the value was saved under index 0, which the nested Load below
                        // expects.
                        object t = new NetBuffer(32);
                        Load(s, field_data_type, typeof(NetBuffer), ref t);
                        NetInStream ns = new NetInStream((NetBuffer)t);
                        object o1 = field.GetValue(o);
                        // The current field value is passed in, so reference-typed members can be
                        // filled in place rather than replaced.
                        Load(ns, 0, field.FieldType, ref o1);
                        field.SetValue(o, o1);
                    }
                    else if (json)
                    {
                        // A json field arrives as a String payload and is decoded with FromJson
                        // against the field's declared type.
                        object str = "";
                        Load(s, field_data_type, typeof(string), ref str);
                        object o1 = field.GetValue(o);
                        FromJson((string)str, field.FieldType, ref o1);
                        field.SetValue(o, o1);
                    }
                    else
                    {
                        // Reading the current value first lets nested ProtoBuffer, IPair and
                        // reflected objects already held by the field be reused.
                        object o1 = field.GetValue(o);
                        Load(s, field_data_type, field.FieldType, ref o1);
                        field.SetValue(o, o1);
                    }
                }
                // When no field has the index, the payload is discarded by its tag and a warning
                // is logged, so the remaining fields still line up.
                if (!ok)
                {
                    SkipBuffer(field_data_type, s);
                    LogSystem<SystemLog>.Warn("load protobuf failed " + type.Name + "[" + field_index + "] skiped");
                }
            }
        }
    }

    //save
    public static void Save<T>(NetOutStream s, int index, T data)
    {
        // A non-null value is written with its runtime type, so subclass fields are included. A
        // null value falls back to the declared T, which decides which null encoding is used.
        Save(s, index, data == null ? typeof(T) : data.GetType(), data);
    }

    /// <summary>
    /// Each branch writes the descriptor through SaveTopData, skipped for index -1, and then the
    /// payload in the layout Load and SkipBuffer expect for that tag.
    /// </summary>
    public static void Save(NetOutStream s, int index, Type type, object o)
    {
        if (type == typeof(byte))
        {
            SaveTopData(index, DataType.DataType_VarInt, s);
            s.WriteCount((byte)o);
        }
        else if (type == typeof(sbyte))
        {
            SaveTopData(index, DataType.DataType_VarInt, s);
            s.WriteCount((sbyte)o);
        }
        else if (type == typeof(char))
        {
            SaveTopData(index, DataType.DataType_VarInt, s);
            s.WriteCount((char)o);
        }
        else if (type == typeof(Int16))
        {
            SaveTopData(index, DataType.DataType_VarInt, s);
            s.WriteCount((Int16)o);
        }
        else if (type == typeof(UInt16))
        {
            SaveTopData(index, DataType.DataType_VarInt, s);
            s.WriteCount((UInt16)o);
        }
        else if (type == typeof(int))
        {
            SaveTopData(index, DataType.DataType_VarInt, s);
            s.WriteCount((int)o);
        }
        else if (type == typeof(uint))
        {
            SaveTopData(index, DataType.DataType_VarInt, s);
            s.WriteCount((uint)o);
        }
        else if (type == typeof(Int64))
        {
            SaveTopData(index, DataType.DataType_Data64, s);
            s.Write((Int64)o);
        }
        else if (type == typeof(UInt64))
        {
            SaveTopData(index, DataType.DataType_Data64, s);
            // The unsigned value goes through the same 8-byte Int64 write; the reader uses an out
            // UInt64 read of the same width.
            s.Write((Int64)(UInt64)o);
        }
        else if (type == typeof(bool))
        {
            SaveTopData(index, DataType.DataType_VarInt, s);
            // Booleans become the counts 1 or 0, matching the reader's test for exactly 1.
            s.WriteCount(((bool)o) ? 1 : 0);
        }
        else if (type == typeof(float))
        {
            SaveTopData(index, DataType.DataType_Data32, s);
            s.Write((float)o);
        }
        else if (type == typeof(double))
        {
            SaveTopData(index, DataType.DataType_Data64, s);
            s.Write((double)o);
        }
        else if (type == typeof(string))
        {
            SaveTopData(index, DataType.DataType_String, s);
            // A null string is written as an empty string, so it reads back as "" rather than
            // null.
            if (o != null) s.Write((string)o);
            else s.Write("");
        }
        else if (type.IsEnum)
        {
            SaveTopData(index, DataType.DataType_VarInt, s);
            // Enums are sent as their Int32 value; the reader maps that back to a declared member.
            s.WriteCount(Convert.ToInt32(o));
        }
        else if (type == typeof(Addr))
        {
            SaveTopData(index, DataType.DataType_Pair, s);
            Addr addr = (Addr)o;
            // Sub-fields 1 and 2 carry their own descriptors, which is the Pair layout expected by
            // Load and SkipBuffer.
            Save(s, 1, typeof(string), addr.ip);
            Save(s, 2, typeof(UInt16), addr.port);
        }
        else if (type == typeof(NetBuffer))
        {
            SaveTopData(index, DataType.DataType_Buffer, s);
            if (o != null)
            {
                NetBuffer param = (NetBuffer)o;
                s.Write(param);
            }
            else
            {
                // A null buffer is written as a zero length, so it reads back as an empty buffer
                // rather than null.
                s.WriteCount(0);
            }
        }
        else if (type.BaseType == typeof(ObjectProxy))
        {
            SaveTopData(index, DataType.DataType_ProtoBuffer, s);
            // The fixed count of 2 is checked by Load before it reads the proxy type and Location.
            s.WriteCount(2);
            ObjectProxy proxy = (ObjectProxy)o;
            Save(s, 1, typeof(int), proxy.GetProxyType());
            Save(s, 2, typeof(Location), proxy.GetLocation());
        }
        else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            Type[] pts = type.GetGenericArguments();
            SaveTopData(index, DataType.DataType_Container1, s);
            if (o != null)
            {
                IList param = (IList)o;
                s.WriteCount(param.Count);
                if (param.Count != 0)
                {
                    //item data type
                    DataType item_data_type = GetDataType(pts[0]);
                    // The item tag comes from the declared element type, and each item is saved as
                    // that declared type with index -1, so one byte describes every item.
                    s.Write((byte)item_data_type);
                    foreach (object item in param)
                    {
                        // Index -1 suppresses the per-item descriptor because the shared tag byte
                        // has already been written.
                        Save(s, -1, pts[0], item);
                    }
                }
            }
            else
            {
                s.WriteCount(0);
            }
        }
        else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
        {
            Type[] pts = type.GetGenericArguments();
            SaveTopData(index, DataType.DataType_Container2, s);
            if (o != null)
            {
                IDictionary param = (IDictionary)o;
                // A null dictionary, like a null list, is written as count 0 and comes back as an
                // empty collection.
                s.WriteCount(param.Count);
                if (param.Count != 0)
                {
                    //item data type
                    DataType item_data_type0 = GetDataType(pts[0]);
                    DataType item_data_type1 = GetDataType(pts[1]);
                    s.Write((byte)item_data_type0);
                    s.Write((byte)item_data_type1);
                    IDictionaryEnumerator e = param.GetEnumerator();
                    while (e.MoveNext())
                    {
                        Save(s, -1, pts[0], e.Key);
                        Save(s, -1, pts[1], e.Value);
                    }
                }
            }
            else
            {
                s.WriteCount(0);
            }
        }
        else if (typeof(ProtoBuffer).IsAssignableFrom(type))
        {
            // ProtoBuffer objects write their own body through their Save. A null one becomes
            // count 0, which reads back as an instance with no fields loaded.
            SaveTopData(index, DataType.DataType_ProtoBuffer, s);
            if (o != null)
            {
                ProtoBuffer param = (ProtoBuffer)o;
                param.Save(s);
            }
            else
            {
                s.WriteCount(0);
            }
        }
        else if (typeof(IPair).IsAssignableFrom(type))
        {
            SaveTopData(index, DataType.DataType_Pair, s);
            IPair pair = (IPair)o;
            Save(s, 1, pair.keyType, pair.key);
            Save(s, 2, pair.valueType, pair.value);
        }
        else
        {
            //normal proto file
            SaveTopData(index, DataType.DataType_ProtoBuffer, s);

            // Only fields declared on this exact type are written here; inherited fields travel
            // inside the base-class field 0.
            FieldInfo[] fis = type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            // The count has to be written before any field, so the first pass only counts what the
            // second pass will write. The two passes must use identical conditions or Load will
            // read the wrong number of fields.
            int count = 0;
            if (o != null)
            {
                //baseclass
                if (type.BaseType != typeof(object) && type.BaseType != typeof(Exception))
                {
                    // A base-class part is written whenever the base is neither object nor
                    // Exception. For class B deriving from A with two tagged fields, the count is
                    // 3: field 0 for A, plus the two fields.
                    ++count;
                }
                //properties
                for (int i = 0; i < fis.Length; ++i)
                {
                    if (fis[i].DeclaringType != type) continue;
                    object[] atts = fis[i].GetCustomAttributes(false);
                    for (int j = 0; j < atts.Length; ++j)
                    {
                        if (atts[j].GetType() == typeof(ProtoMemberAttribute))
                        {
                            ProtoMemberAttribute pma = (ProtoMemberAttribute)atts[j];
                            // Attribute index 0 is never used for a member because that index
                            // means the base-class part.
                            if (pma != null && pma.getIndex() != 0)
                            {
                                ++count;
                            }
                        }
                    }
                }
            }
            else
            {
                // -1 is the null marker. Load turns it back into null, and SkipBuffer reads no
                // fields for it.
                count = -1;
            }

            // The count is a varint, so -1 goes through the same WriteCount path as a real field
            // count.
            s.WriteCount(count);
            if (o != null)
            {
                //baseclass
                if (type.BaseType != typeof(object) && type.BaseType != typeof(Exception))
                {
                    // The same object is saved as its base type under index 0, and recursion
                    // writes the inherited fields plus that type's own base part.
                    Save(s, 0, type.BaseType, o);
                }
                //properties
                for (int i = 0; i < fis.Length; ++i)
                {
                    if (fis[i].DeclaringType != type) continue;
                    object[] atts = fis[i].GetCustomAttributes(false);
                    for (int j = 0; j < atts.Length; ++j)
                    {
                        if (atts[j].GetType() == typeof(ProtoMemberAttribute))
                        {
                            ProtoMemberAttribute pma = (ProtoMemberAttribute)atts[j];
                            if (pma != null && pma.getIndex() != 0)
                            {
                                // A binary field is first saved under index 0 into a separate
                                // 32-byte-initial NetBuffer, and that buffer is then written as a
                                // Buffer field under the member's index. Load unwraps it with a
                                // NetInStream over the buffer.
                                if (pma.getBinary())
                                {
                                    object field = fis[i].GetValue(o);
                                    NetBuffer buff = new NetBuffer(32);
                                    Save(new NetOutStream(buff), 0, fis[i].FieldType, field);
                                    Save(s, pma.getIndex(), typeof(NetBuffer), buff);
                                }
                                else if (pma.getJson())
                                {
                                    object field = fis[i].GetValue(o);
                                    // A json field is turned into text with ToJson and sent as a
                                    // String field, which Load decodes with FromJson.
                                    string json = ToJson(fis[i].FieldType, field);
                                    Save(s, pma.getIndex(), typeof(string), json);
                                }
                                else
                                {
                                    Save(s, pma.getIndex(), fis[i].FieldType, fis[i].GetValue(o));
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    //-------------------------------- json --------------------------------
    public static string ToJson(Type type, object o)
    {
        // Builds JSON text by declared type. Null primitives become "0", null strings become an
        // empty quoted string, null lists become [], and null dictionaries or objects become {}.
        if (type == typeof(byte))
        {
            return (o != null) ? o.ToString() : "0";
        }
        if (type == typeof(sbyte))
        {
            return (o != null) ? o.ToString() : "0";
        }
        if (type == typeof(char))
        {
            return (o != null) ? o.ToString() : "0";
        }
        if (type == typeof(Int16))
        {
            return (o != null) ? o.ToString() : "0";
        }
        if (type == typeof(UInt16))
        {
            return (o != null) ? o.ToString() : "0";
        }
        if (type == typeof(int))
        {
            return (o != null) ? o.ToString() : "0";
        }
        if (type == typeof(uint))
        {
            return (o != null) ? o.ToString() : "0";
        }
        if (type == typeof(Int64))
        {
            return (o != null) ? o.ToString() : "0";
        }
        if (type == typeof(UInt64))
        {
            return (o != null) ? o.ToString() : "0";
        }
        if (type == typeof(bool))
        {
            return (o != null) ? (((bool)o) ? "1" : "0") : "0";
        }
        if (type == typeof(float))
        {
            // Invariant culture keeps the decimal point a '.', which FromJson parses with the same
            // culture.
            return (o != null) ? ((float)o).ToString(CultureInfo.InvariantCulture) : "0";
        }
        if (type == typeof(double))
        {
            return (o != null) ? ((double)o).ToString(CultureInfo.InvariantCulture) : "0";
        }
        if (type == typeof(string))
        {
            // Strings are rendered through SimpleJSON.JSONData so the output carries the
            // surrounding quotes.
            return (o != null) ? new SimpleJSON.JSONData((string)o).ToString() : "\"\"";
        }
        if (type.IsEnum)
        {
            return (o != null) ? Convert.ToInt32(o).ToString() : "0";
        }
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            if (o == null) return "[]";
            Type[] pts = type.GetGenericArguments();
            IList param = (IList)o;
            // Items are joined with commas using the element type from the generic argument; for a
            // List<int> holding 1 and 2 the text is [1,2].
            string json = "[";
            bool first = true;
            foreach (object item in param)
            {
                if (first) first = false;
                else json += ",";
                json += ToJson(pts[0], item);
            }
            json += "]";
            return json;
        }
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
        {
            if (o == null) return "{}";
            Type[] pts = type.GetGenericArguments();
            IDictionary param = (IDictionary)o;
            // Each key is rendered with ToJson for the key type, so a Dictionary<string,int> with
            // one entry gives {"a":1}.
            string json = "{";
            IDictionaryEnumerator e = param.GetEnumerator();
            bool first = true;
            while (e.MoveNext())
            {
                if (first) first = false;
                else json += ",";
                json += ToJson(pts[0], e.Key);
                json += ":";
                json += ToJson(pts[1], e.Value);
            }
            json += "}";
            return json;
        }
        //normal
        if (o == null) return "{}";
        {
            // Here first is true once a member has been written, and it decides whether a comma
            // must come before the next member.
            string json = "{";
            bool first = false;
            //baseclass
            if (type.BaseType != typeof(object) && type.BaseType != typeof(Exception))
            {
                // The base-class part is nested under the "__base__" key, which FromJson looks for
                // to fill the inherited fields.
                json += "\"__base__\" : " + ToJson(type.BaseType, o);
                first = true;
            }
            //properties
            FieldInfo[] fis = type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            for (int i = 0; i < fis.Length; ++i)
            {
                if (fis[i].DeclaringType != type) continue;
                object[] atts = fis[i].GetCustomAttributes(false);
                for (int j = 0; j < atts.Length; ++j)
                {
                    if (atts[j].GetType() == typeof(ProtoMemberAttribute))
                    {
                        ProtoMemberAttribute pma = (ProtoMemberAttribute)atts[j];
                        if (pma != null && pma.getIndex() != 0)
                        {
                            // The first member written gets no leading comma; every later one
                            // does, including any member that follows "__base__".
                            if (!first)
                            {
                                first = true;
                            }
                            else
                            {
                                json += ",";
                            }
                            // Member names come from the field names, which FromJson matches by
                            // exact name.
                            json += ToJson(typeof(string), fis[i].Name);
                            json += ":";
                            json += ToJson(fis[i].FieldType, fis[i].GetValue(o));
                        }
                    }
                }
            }
            json += "}";
            return json;
        }
    }

    /// <summary>
    /// Parses JSON text produced by ToJson into a value of the given type. Bad text surfaces as an
    /// exception from Parse or from the map and list helpers; every path that returns gives true.
    /// </summary>
    public static bool FromJson(string str, Type type, ref object o)
    {
        //base value
        if (type == typeof(byte))
        {
            // UnquotString lets a number arrive either bare or quoted, so both 5 and "5" parse.
            o = byte.Parse(UnquotString(str));
            return true;
        }
        if (type == typeof(sbyte))
        {
            o = sbyte.Parse(UnquotString(str));
            return true;
        }
        if (type == typeof(char))
        {
            o = char.Parse(UnquotString(str));
            return true;
        }
        if (type == typeof(Int16))
        {
            o = Int16.Parse(UnquotString(str));
            return true;
        }
        if (type == typeof(UInt16))
        {
            o = UInt16.Parse(UnquotString(str));
            return true;
        }
        if (type == typeof(int))
        {
            o = int.Parse(UnquotString(str));
            return true;
        }
        if (type == typeof(uint))
        {
            o = uint.Parse(UnquotString(str));
            return true;
        }
        if (type == typeof(Int64))
        {
            o = Int64.Parse(UnquotString(str));
            return true;
        }
        if (type == typeof(UInt64))
        {
            o = UInt64.Parse(UnquotString(str));
            return true;
        }
        if (type == typeof(bool))
        {
            // Booleans are read as integers, and only 1 counts as true, mirroring the "1"/"0"
            // ToJson writes.
            int v = int.Parse(UnquotString(str));
            o = (v == 1);
            return true;
        }
        if (type == typeof(float))
        {
            o = float.Parse(UnquotString(str), CultureInfo.InvariantCulture);
            return true;
        }
        if (type == typeof(double))
        {
            o = double.Parse(UnquotString(str), CultureInfo.InvariantCulture);
            return true;
        }
        if (type == typeof(string))
        {
            // The text is taken as is, because the map and list helpers already hand string leaves
            // over as their raw values without quotes.
            o = str;
            if (o == null) o = "";
            return true;
        }
        if (type.IsEnum)
        {
            // An integer with no matching enum member leaves o unchanged.
            int v = int.Parse(UnquotString(str));
            Array values = Enum.GetValues(type);
            foreach (object tv in values)
            {
                if (Convert.ToInt32(tv) == v)
                {
                    o = tv;
                    break;
                }
            }
            return true;
        }
        //list
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>)) 
        {
            // Every member value arrives as text: a raw value for leaves and serialized JSON for
            // nested nodes. Each one is decoded again by type.
            Dictionary<string, string> jm;
            if (!JsonMap(str, out jm))
            {
                throw new ExceptionStreamError("parson json map failed", str);
            }
            Type[] pts = type.GetGenericArguments();
            IDictionary v = (IDictionary)Activator.CreateInstance(type);
            foreach (KeyValuePair<string, string> pair in jm)
            {
                object key = null;
                // Object keys are always strings in JSON, so a key such as "7" is parsed back into
                // the dictionary's key type here.
                FromJson(pair.Key, pts[0], ref key);
                object val = null;
                FromJson(pair.Value, pts[1], ref val);
                v.Add(key, val);
            }
            o = v;
            return true;
        }
        else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            List<string> jl;
            if (!JsonList(str, out jl))
            {
                throw new ExceptionStreamError("parson json list failed", str);
            }
            Type[] pts = type.GetGenericArguments();
            IList v = (IList)Activator.CreateInstance(type);
            foreach (string it in jl)
            {
                object item = null;
                FromJson(it, pts[0], ref item);
                v.Add (item);
            }
            o = v;
            return true;
        }
        else
        {
            //normal type
            Dictionary<string, string> jm;
            if (!JsonMap(str, out jm))
            {
                throw new ExceptionStreamError("parson json map failed", str);
            }
            // An existing object is kept so that the "__base__" pass and the field pass fill the
            // same instance.
            if (o == null)
            {
                o = Activator.CreateInstance(type);
            }
            //baseclass
            string oneJson;
            // The base-class JSON is decoded into the same object as type.BaseType, which fills
            // the inherited fields.
            if (jm.TryGetValue("__base__", out oneJson))
            {
                FromJson(oneJson, type.BaseType, ref o);
            }
            //properties
            FieldInfo[] fis = type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            for (int i = 0; i < fis.Length; ++i)
            {
                if (fis[i].DeclaringType != type) continue;
                object[] atts = fis[i].GetCustomAttributes(false);
                for (int j = 0; j < atts.Length; ++j)
                {
                    if (atts[j].GetType() == typeof(ProtoMemberAttribute))
                    {
                        ProtoMemberAttribute pma = (ProtoMemberAttribute)atts[j];
                        // A tagged field missing from the JSON keeps its current value; a present
                        // one is decoded starting from that value.
                        if (pma != null && pma.getIndex() != 0 && jm.TryGetValue(fis[i].Name, out oneJson))
                        {
                            object member = fis[i].GetValue(o);
                            FromJson(oneJson, fis[i].FieldType, ref member);
                            fis[i].SetValue(o, member);
                        }
                    }
                }
            }
            return true;
        }
    }

    //json helper
    static bool JsonList(string json, out List<string> jl)
    {
        // Returns false when SimpleJSON cannot parse the text. Otherwise it returns each child as
        // a string: leaf values as their raw text, and nested arrays or objects re-serialized so
        // FromJson can recurse into them.
        SimpleJSON.JSONNode root = SimpleJSON.JSONNode.Parse(json);
        if (root == null)
        {
            jl = null;
            return false;
        }
        jl = new List<string>();
        IEnumerator e = root.Childs.GetEnumerator();
        while (e.MoveNext())
        {
            SimpleJSON.JSONNode node = (SimpleJSON.JSONNode)e.Current;
            // Casting a JSONData leaf to string yields its value without quotes, while ToString
            // keeps the JSON form of a nested node.
            jl.Add(node.GetType() == typeof(SimpleJSON.JSONData) ? (string)node : node.ToString());
        }
        return true;
    }

    static bool JsonMap(string json, out Dictionary<string, string> jm)
    {
        SimpleJSON.JSONNode root = SimpleJSON.JSONNode.Parse(json);
        if (root == null)
        {
            jm = null;
            return false;
        }
        jm = new Dictionary<string, string>();
        // Walks the members of the parsed object as key and node pairs and turns each node into
        // text by the same leaf-or-nested rule as JsonList.
        IEnumerator e = root.AsObject.GetEnumerator();
        while (e.MoveNext())
        {
            KeyValuePair<string, SimpleJSON.JSONNode> member = (KeyValuePair<string, SimpleJSON.JSONNode>)e.Current;
            if (member.Value.GetType() == typeof(SimpleJSON.JSONData))
            {
                jm.Add(member.Key, (string)member.Value);
            }
            else
            {
                jm.Add(member.Key, member.Value.ToString());
            }
        }
        return true;
    }

    /// <summary>
    /// Strips one pair of surrounding double quotes and leaves any other text unchanged; for
    /// example, "\"12\"" becomes "12", and 12 stays 12.
    /// </summary>
    static string UnquotString(string str)
    {
        if (str.StartsWith("\"") && str.EndsWith("\""))
            return str.Substring(1, str.Length - 2);
        return str;
    }
}
}
