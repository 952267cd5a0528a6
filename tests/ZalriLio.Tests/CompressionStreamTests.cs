/*
 * Tests the chunked compression stream against in-memory streams. A helper compresses a 1000-byte
 * pattern with a chunk size of 256. The tests read that output back in full, cut it off partway
 * through a header, or try to write to a reading stream.
 */
using System;
using System.IO;
using Xunit;
using ZalriLio.Compression.ZLib;

namespace ZalriLio.Tests
{
	public class CompressionStreamTests
	{
		/// <summary>
		/// Values cycle through 0..6 and step up by one every 100 bytes, so i=999 gives 5+9=14, a
		/// pattern that repeats yet differs from chunk to chunk.
		/// </summary>
		private static byte[] _data()
		{
			byte[] data = new byte[1000];
			for (int i = 0; i < data.Length; i++)
			{
				data[i] = (byte) (i % 7 + i / 100);
			}
			return data;
		}

		private static byte[] _compress(byte[] data, int chunkSize)
		{
			MemoryStream underlying = new MemoryStream();
			using (CompressionStream writer = new CompressionStream(underlying, true, chunkSize))
			{
				// Keeps the MemoryStream open when the writer is disposed; the CanWrite assert
				// below checks that.
				writer.CloseUnderlyingStreamOnClose = false;
				// Writing the first byte alone and the rest in one call covers both write paths.
				writer.WriteByte(data[0]);
				writer.Write(data, 1, data.Length - 1);
			}
			Assert.True(underlying.CanWrite);
			return underlying.ToArray();
		}

		[Fact]
		public void RoundTripOverSeveralChunks()
		{
			byte[] data = _data();
			byte[] compressed = _compress(data, 256);

			byte[] read = new byte[data.Length];
			using (CompressionStream reader = new CompressionStream(new MemoryStream(compressed), false, 256))
			{
				read[0] = (byte) reader.ReadByte();
				int n = 1, r;
				// Read may return fewer bytes than asked, so this loops until it returns 0.
				while ((r = reader.Read(read, n, read.Length - n)) > 0)
				{
					n += r;
				}
				Assert.Equal(data.Length, n);
				Assert.Equal(-1, reader.ReadByte());
				Assert.Equal(data.Length, reader.Position);
			}
			Assert.Equal(data, read);
		}

		[Fact]
		public void TruncatedStreamGivesEndOfStream()
		{
			byte[] compressed = _compress(_data(), 256);
			// the first chunk's header and data, then half of the next chunk's header
			int firstChunk = 8 + BitConverter.ToInt32(compressed, 4);
			MemoryStream truncated = new MemoryStream(compressed, 0, firstChunk + 6);

			using (CompressionStream reader = new CompressionStream(truncated, false, 256))
			{
				// The second chunk's header is incomplete, and the reader must report that as
				// EndOfStreamException rather than as a short read.
				Assert.Throws<EndOfStreamException>(() => reader.Read(new byte[1000], 0, 1000));
			}
		}

		[Fact]
		public void WritingToReadStreamIsNotSupported()
		{
			using (CompressionStream reader = new CompressionStream(new MemoryStream(_compress(_data(), 256)), false))
			{
				Assert.Throws<NotSupportedException>(() => reader.Write(new byte[4], 0, 4));
			}
		}
	}
}
