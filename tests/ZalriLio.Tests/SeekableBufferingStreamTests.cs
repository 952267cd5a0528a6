/*
 * Tests a stream wrapper whose changes reach the underlying stream on Close. Each test starts from
 * a ten-byte MemoryStream holding 0 through 9. The tests cover seeking from every origin, reading,
 * overwriting, appending, growing and shrinking with SetLength, reading past the end, and use
 * after Close.
 */
using System.IO;
using Xunit;
using ZalriLio.IO;

namespace ZalriLio.Tests
{
	public class SeekableBufferingStreamTests
	{
		private static MemoryStream _underlying()
		{
			MemoryStream underlying = new MemoryStream();
			underlying.Write(new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 }, 0, 10);
			// Position is reset after filling, so the stream looks like a freshly opened one.
			underlying.Position = 0;
			return underlying;
		}

		[Fact]
		public void SeekReadWriteAndCloseWritesContentBack()
		{
			MemoryStream underlying = _underlying();
			SeekableBufferingStream stream = new SeekableBufferingStream(underlying);
			Assert.Equal(10, stream.Length);

			Assert.Equal(3, stream.Seek(3, SeekOrigin.Begin));
			Assert.Equal(3, stream.ReadByte());
			// ReadByte left the position at 4, so skipping 2 lands on 6.
			Assert.Equal(6, stream.Seek(2, SeekOrigin.Current));
			byte[] two = new byte[2];
			Assert.Equal(2, stream.Read(two, 0, 2));
			Assert.Equal(new byte[] { 6, 7 }, two);

			// overwrites the last two bytes and appends two more
			Assert.Equal(8, stream.Seek(-2, SeekOrigin.End));
			stream.Write(new byte[] { 80, 90, 100, 110 }, 0, 4);
			Assert.Equal(12, stream.Length);
			stream.Seek(0, SeekOrigin.Begin);
			stream.WriteByte(50);
			// Growing from 12 to 14 pads with zeros, which shows up as the trailing 0, 0 below.
			stream.SetLength(14);
			stream.Close();

			Assert.Equal(new byte[] { 50, 1, 2, 3, 4, 5, 6, 7, 80, 90, 100, 110, 0, 0 }, underlying.ToArray());

			// shrinking drops the tail of the underlying stream too
			underlying = _underlying();
			stream = new SeekableBufferingStream(underlying);
			stream.SetLength(4);
			stream.Close();
			Assert.Equal(new byte[] { 0, 1, 2, 3 }, underlying.ToArray());
		}

		[Fact]
		public void SeekFromEndReadPastEndAndClosedStream()
		{
			SeekableBufferingStream stream = new SeekableBufferingStream(_underlying());

			Assert.Equal(10, stream.Seek(0, SeekOrigin.End));
			stream.WriteByte(10);
			Assert.Equal(11, stream.Length);
			Assert.Equal(10, stream.Seek(-1, SeekOrigin.End));
			Assert.Equal(10, stream.ReadByte());
			// Seeking past the end from SeekOrigin.End throws. Setting Position to 20 below is
			// allowed, and a read there returns 0 without moving the position.
			Assert.Throws<IOException>(() => stream.Seek(1, SeekOrigin.End));

			stream.Position = 20;
			Assert.Equal(0, stream.Read(new byte[4], 0, 4));
			Assert.Equal(20, stream.Position);

			stream.Close();
			// After Close, ReadByte throws IOException rather than returning -1.
			Assert.Throws<IOException>(() => stream.ReadByte());
		}
	}
}
