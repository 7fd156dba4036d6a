/*
 * Checks NetPacket framing by copying an encoded packet's head and body bytes into a fresh packet,
 * as a receiver gets them. msgId and seq decode from the header alone, and the body reads back as
 * the string only after decode with the seed used to encode it. One flipped header bit makes
 * decodeHeader fail.
 */
using Xunit;

namespace jalberio.tests
{
	public class NetPacketTests
	{
		static NetPacket Received(NetPacket sent)
		{
			NetPacket p = new NetPacket();
			p.headBuffer = new NetBuffer(sent.headBuffer.data);
			p.bodyBuffer = new NetBuffer(sent.bodyBuffer.data);
			return p;
		}

		[Fact]
		public void EncodedWithSeedDecodesBack()
		{
			NetPacket p = new NetPacket();
			p.msgId = Protocal.MSG_ID_REQUEST;
			p.seq = 7;
			new NetOutStream(p.bodyBuffer).Write("payload");
			Assert.True(p.encode(12345));

			NetPacket r = Received(p);
			Assert.True(r.decodeHeader());
			Assert.Equal(Protocal.MSG_ID_REQUEST, r.msgId);
			Assert.Equal(7, r.seq);
			Assert.NotEqual("payload", TryRead(r));
			r.decode(12345);
			Assert.Equal("payload", TryRead(r));
		}

		[Fact]
		public void BadHeaderIsRejected()
		{
			NetPacket p = new NetPacket();
			p.msgId = Protocal.MSG_ID_HEARTBEAT;
			new NetOutStream(p.bodyBuffer).Write(1);
			p.encode(0);

			NetPacket r = Received(p);
			r.headBuffer.buffer[8] ^= 1;
			Assert.False(r.decodeHeader());
		}

		/// <summary>
		/// Null when the body cannot be read as a string.
		/// </summary>
		static string TryRead(NetPacket p)
		{
			try
			{
				string s;
				new NetInStream(p.bodyBuffer).Read(out s);
				return s;
			}
			catch (ExceptionStreamError)
			{
				return null;
			}
		}
	}
}
