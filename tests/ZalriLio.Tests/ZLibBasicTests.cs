using System;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;
using ZalriLio.Compression.ZLib;

namespace ZalriLio.Tests
{
	public class ZLibBasicTests
	{
		// zlib checks only that the major version matches its own
		private const string ZLIB_VERSION = "1.2.13";

		private static int _run(bool deflating, byte[] input, int inputLength, byte[] output, CompressionLevel level)
		{
			GCHandle inHandle = GCHandle.Alloc(input, GCHandleType.Pinned);
			GCHandle outHandle = GCHandle.Alloc(output, GCHandleType.Pinned);
			try
			{
				z_stream strm = new z_stream();
				strm.next_in = inHandle.AddrOfPinnedObject();
				strm.avail_in = (uint) inputLength;
				strm.next_out = outHandle.AddrOfPinnedObject();
				strm.avail_out = (uint) output.Length;
				int size = Marshal.SizeOf(typeof(z_stream));

				if (deflating)
				{
					Assert.Equal(ReturnCode.ZOk, (ReturnCode) ZLibBasic.deflateInit_(ref strm, (short) level, ZLIB_VERSION, size));
					Assert.Equal(ReturnCode.ZStreamEnd, (ReturnCode) ZLibBasic.deflate(ref strm, (short) Flush.ZFinish));
					Assert.Equal(ReturnCode.ZOk, (ReturnCode) ZLibBasic.deflateEnd(ref strm));
				}
				else
				{
					Assert.Equal(ReturnCode.ZOk, (ReturnCode) ZLibBasic.inflateInit_(ref strm, ZLIB_VERSION, size));
					Assert.Equal(ReturnCode.ZStreamEnd, (ReturnCode) ZLibBasic.inflate(ref strm, (short) Flush.ZFinish));
					Assert.Equal(ReturnCode.ZOk, (ReturnCode) ZLibBasic.inflateEnd(ref strm));
				}
				Assert.Equal((ulong) inputLength, (ulong) strm.total_in.Value);
				return (int) strm.total_out.Value;
			}
			finally
			{
				inHandle.Free();
				outHandle.Free();
			}
		}

		[Fact]
		public void DeflateThenInflateGivesBackTheInput()
		{
			byte[] input = Encoding.ASCII.GetBytes(new string('x', 3000) + "the end");
			byte[] deflated = new byte[input.Length];
			int deflatedLength = _run(true, input, input.Length, deflated, CompressionLevel.ZBestSpeed);
			Assert.True(deflatedLength > 0 && deflatedLength < 100);

			byte[] inflated = new byte[input.Length];
			Assert.Equal(input.Length, _run(false, deflated, deflatedLength, inflated, CompressionLevel.ZDefaultCompression));
			Assert.Equal(input, inflated);
		}
	}
}
