/*
 * Reads and writes a byte buffer as a stream: fixed-width values in little-endian order, and
 * strings and buffers as a zigzag varint length followed by raw bytes. NetInStream advances a
 * private position through Take, which rejects any read past length. NetOutStream grows the buffer
 * through Append, so writes land in call order. Both sides must use the same sequence of types for
 * a message to round-trip.
 */
using System;
using System.Buffers.Binary;
using System.Text;

namespace jalberio
{
		public class NetInStream
		{
				NetBuffer		buffer_;
				int				pos_ = 0;

				public NetInStream(NetBuffer buffer)
				{
						buffer_ = buffer;
				}

				public int GetReadLength()
				{
						return buffer_.length - pos_;
				}

				// 取出size个字节，返回它们在缓冲区中的起点
				int Take(int size)
				{
						// A negative size, such as a large count that turned negative when cast to
						// int, is rejected here along with reads past the end.
						if(size < 0 || size > GetReadLength())
						{
								throw new ExceptionStreamError("read " + size + " bytes past the end of the stream", this);
						}
						int at = pos_;
						pos_ += size;
						return at;
				}

				public void Skip(int size)
				{
						Take(size);
				}

				public long ReadCount()
				{
						ulong v = 0;
						// Seven bits per byte, low group first, continuing while the high bit is
						// set; shifts past 63 mean more than ten bytes and are rejected.
						for(int shift = 0; ; shift += 7)
						{
								if(shift > 63)
								{
										throw new ExceptionStreamError("count too long", this);
								}
								byte b = buffer_.buffer[Take(1)];
								v |= (ulong)(b & 0x7F) << shift;
								if((b & 0x80) == 0)
								{
										break;
								}
						}
						// Zigzag decode: 600 gives 300 and 1 gives -1.
						return (long)(v >> 1) ^ -(long)(v & 1);
				}

				public void Read(out byte v)
				{
						v = buffer_.buffer[Take(1)];
				}

				public void Read(out bool v)
				{
						v = buffer_.buffer[Take(1)] != 0;
				}

				public void Read(out ushort v)
				{
						v = BinaryPrimitives.ReadUInt16LittleEndian(buffer_.buffer.AsSpan(Take(2)));
				}

				public void Read(out int v)
				{
						v = BinaryPrimitives.ReadInt32LittleEndian(buffer_.buffer.AsSpan(Take(4)));
				}

				public void Read(out long v)
				{
						v = BinaryPrimitives.ReadInt64LittleEndian(buffer_.buffer.AsSpan(Take(8)));
				}

				public void Read(out ulong v)
				{
						v = BinaryPrimitives.ReadUInt64LittleEndian(buffer_.buffer.AsSpan(Take(8)));
				}

				public void Read(out float v)
				{
						v = BinaryPrimitives.ReadSingleLittleEndian(buffer_.buffer.AsSpan(Take(4)));
				}

				public void Read(out double v)
				{
						v = BinaryPrimitives.ReadDoubleLittleEndian(buffer_.buffer.AsSpan(Take(8)));
				}

				public void Read(out string v)
				{
						int size = (int)ReadCount();
						v = Encoding.UTF8.GetString(buffer_.buffer, Take(size), size);
				}

				public void Read(out NetBuffer v)
				{
						int size = (int)ReadCount();
						// The bytes are copied into a new array, so the result does not share the
						// stream's buffer.
						v = new NetBuffer(buffer_.buffer.AsSpan(Take(size), size).ToArray());
				}
		} // endof class NetInStream

		public class NetOutStream
		{
				NetBuffer		buffer_;

				public NetOutStream(NetBuffer buffer)
				{
						buffer_ = buffer;
				}

				// 在末尾留出size个字节
				Span<byte> Append(int size)
				{
						// Space is reserved at the current end and length advanced before the span
						// is returned for the caller to fill.
						int at = buffer_.length;
						buffer_.Resize(at + size);
						buffer_.length = at + size;
						return buffer_.buffer.AsSpan(at, size);
				}

				public void WriteCount(long v)
				{
						// Zigzag maps small magnitudes of either sign to small values: 300 becomes
						// 600, written as 0xD8 0x04, and -1 becomes 1, a single byte.
						ulong u = (ulong)((v << 1) ^ (v >> 63));
						while(u >= 0x80)
						{
								Write((byte)(u | 0x80));
								u >>= 7;
						}
						Write((byte)u);
				}

				public void Write(byte v)
				{
						Append(1)[0] = v;
				}

				public void Write(bool v)
				{
						Append(1)[0] = (byte)(v ? 1 : 0);
				}

				public void Write(ushort v)
				{
						BinaryPrimitives.WriteUInt16LittleEndian(Append(2), v);
				}

				public void Write(int v)
				{
						BinaryPrimitives.WriteInt32LittleEndian(Append(4), v);
				}

				public void Write(long v)
				{
						BinaryPrimitives.WriteInt64LittleEndian(Append(8), v);
				}

				public void Write(ulong v)
				{
						BinaryPrimitives.WriteUInt64LittleEndian(Append(8), v);
				}

				public void Write(float v)
				{
						BinaryPrimitives.WriteSingleLittleEndian(Append(4), v);
				}

				public void Write(double v)
				{
						BinaryPrimitives.WriteDoubleLittleEndian(Append(8), v);
				}

				public void Write(string v)
				{
						// The prefix counts UTF-8 bytes, not characters, so "é" writes count 2.
						byte[] bytes = Encoding.UTF8.GetBytes(v);
						WriteCount(bytes.Length);
						bytes.CopyTo(Append(bytes.Length));
				}

				public void Write(NetBuffer v)
				{
						WriteCount(v.length);
						v.buffer.AsSpan(0, v.length).CopyTo(Append(v.length));
				}
		} // endof class NetOutStream
} // endof namespace
