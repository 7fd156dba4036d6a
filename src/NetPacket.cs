/*
 * Frames a message as a 16-byte header plus a body XOR-scrambled with a seed-driven keystream.
 * Sending calls encode. Receiving calls decodeHeader, which fills payloadLength and verifies the
 * checksum, and only then decode, because Scramble covers exactly payloadLength body bytes.
 */
namespace jalberio
{
		// 包头16字节: msgId(4) seq(2) 保留(2) 包体长度(4) 校验值(4)
		public class NetPacket
		{
				public int				msgId;
				public ushort			seq;
				public int				payloadLength;
				public NetBuffer		headBuffer = new NetBuffer(16);
				public NetBuffer		bodyBuffer = new NetBuffer(Protocal.DEFAULT_BUFFER_LENGTH);

				int Check()
				{
						// Since + ranks above ^, the XOR applies to the whole sum, and the body
						// takes no part in the check.
						return (msgId * 31 + seq) * 31 + payloadLength ^ 0x6A616C62;
				}

				// 用握手得到的种子打乱(或还原)包体
				void Scramble(int seed)
				{
						uint k = (uint)seed;
						byte[] body = bodyBuffer.buffer;
						for(int i = 0; i < payloadLength; ++i)
						{
								// Bits 16–23 of each generator step are XORed into one byte, so a
								// second pass with the same seed restores the body. With seed 0
								// the first k is 12345, which leaves body[0] unchanged.
								k = k * 1103515245 + 12345;
								body[i] ^= (byte)(k >> 16);
						}
				}

				public bool encode(int seed)
				{
						if(bodyBuffer.length > NetBuffer.MAX_BUFFER_LENGTH)
						{
								return false;
						}
						payloadLength = bodyBuffer.length;
						headBuffer.length = 0;
						NetOutStream os = new NetOutStream(headBuffer);
						os.Write(msgId);
						os.Write(seq);
						os.Write((ushort)0);
						os.Write(payloadLength);
						os.Write(Check());
						Scramble(seed);
						return true;
				}

				public bool decodeHeader()
				{
						NetInStream ins = new NetInStream(headBuffer);
						ushort reserved;
						int check;
						ins.Read(out msgId);
						ins.Read(out seq);
						ins.Read(out reserved);
						ins.Read(out payloadLength);
						ins.Read(out check);
						return check == Check() && payloadLength >= 0 && payloadLength <= NetBuffer.MAX_BUFFER_LENGTH;
				}

				public void decode(int seed)
				{
						Scramble(seed);
				}
		} // endof class NetPacket
} // endof namespace
