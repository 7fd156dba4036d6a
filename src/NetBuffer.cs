/*
 * A growable byte array whose used length is tracked apart from its capacity and which never
 * shrinks.
 */
using System;

namespace jalberio
{
	// 动态缓冲区：不做缩容操作
	public class NetBuffer
	{
		public static int MAX_BUFFER_LENGTH = (1024*1024*1024); 

		byte[]                  _buffer;
		int                     _length; 

		public NetBuffer(byte[] b)
		{
			_buffer = b;
			_length = b.Length;
		}

		public NetBuffer(int iniSize = 32)
		{
			_buffer = new byte[iniSize];
		}
		
		// 将缓冲区转交给buf，自身清空
		public void Swap(NetBuffer buf)
		{
			buf._buffer = _buffer;
			buf._length = _length;
			_buffer = null;
			_length = 0;
		}

		// 调整缓冲区大小, 如果当前缓冲区比指定长度小， 那么容量成倍增长直到不小于指定长度。
		public void Resize(int size)
		{
			// Capacity doubles, starting from 32 when empty, until it reaches size: capacity 32
			// with size 100 gives 64, then 128.
			if (size <= capcity)
				return ;

			int ncap = capcity;

            if (capcity == 0)
                ncap = 32;

			do
			{
				ncap *= 2;

			} while (ncap < size);

			byte[] nbuffer = new byte[ncap];

			// The whole old array is copied, and length stays unchanged.
			_buffer.CopyTo(nbuffer, 0);

			_buffer = nbuffer;
		}
		
		public byte[] buffer {
			get { return _buffer;}
			set { _buffer = value; }
		}

		public int capcity {
			get{ return  _buffer.Length;}
		}

		public int length{ 
			get{ return _length;}
			set{ _length=value;}
		}

		public byte[] data	{
			get 
			{
				// When length fills the array, the backing array itself is returned rather than a
				// copy.
				if (length == capcity)
					return buffer;

				byte[] bd = new byte[length];

				Array.Copy(buffer, 0, bd, 0, length);

				return bd;
			}
		}
	}
}
