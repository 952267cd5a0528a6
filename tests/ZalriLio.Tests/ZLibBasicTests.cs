/*
 * Calls the native zlib bindings directly. A 3007-byte text is deflated in a single ZFinish call
 * into a buffer as large as the input, then inflated back. Each return code and the byte totals
 * recorded in z_stream are checked. The arrays are pinned so their addresses stay fixed while zlib
 * works through them, and they are freed in finally.
 */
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

		/// <summary>
		/// next_in and avail_in describe the input; next_out and avail_out describe the free output
		/// space.
		/// </summary>
		private static z_stream _stream(GCHandle input, int inputLength, GCHandle output, int outputLength)
		{
			z_stream strm = new z_stream();
			strm.next_in = input.AddrOfPinnedObject();
			strm.avail_in = (uint) inputLength;
			strm.next_out = output.AddrOfPinnedObject();
			strm.avail_out = (uint) outputLength;
			return strm;
		}

		[Fact]
		public void DeflateThenInflateGivesBackTheInput()
		{
			byte[] input = Encoding.ASCII.GetBytes(new string('x', 3000) + "the end");
			byte[] deflated = new byte[input.Length];
			byte[] inflated = new byte[input.Length];
			// The init calls receive the struct's marshalled size so zlib can check it against its
			// own z_stream layout.
			int size = Marshal.SizeOf(typeof(z_stream));
			GCHandle inHandle = GCHandle.Alloc(input, GCHandleType.Pinned);
			GCHandle deflatedHandle = GCHandle.Alloc(deflated, GCHandleType.Pinned);
			GCHandle inflatedHandle = GCHandle.Alloc(inflated, GCHandleType.Pinned);
			try
			{
				z_stream deflater = _stream(inHandle, input.Length, deflatedHandle, deflated.Length);
				Assert.Equal(ReturnCode.ZOk, (ReturnCode) ZLibBasic.deflateInit_(ref deflater, (short) CompressionLevel.ZBestSpeed, ZLIB_VERSION, size));
				// Since all input and enough output space are given at once, deflate can finish in
				// one call, and it reports that as ZStreamEnd.
				Assert.Equal(ReturnCode.ZStreamEnd, (ReturnCode) ZLibBasic.deflate(ref deflater, (short) Flush.ZFinish));
				Assert.Equal(ReturnCode.ZOk, (ReturnCode) ZLibBasic.deflateEnd(ref deflater));
				Assert.Equal((ulong) input.Length, (ulong) deflater.total_in.Value);
				int deflatedLength = (int) deflater.total_out.Value;
				// Getting under 100 bytes from 3007 shows that the run of 'x' was actually
				// compressed.
				Assert.True(deflatedLength > 0 && deflatedLength < 100);

				// The inflater is given only deflatedLength bytes, not the whole deflated buffer.
				z_stream inflater = _stream(deflatedHandle, deflatedLength, inflatedHandle, inflated.Length);
				Assert.Equal(ReturnCode.ZOk, (ReturnCode) ZLibBasic.inflateInit_(ref inflater, ZLIB_VERSION, size));
				Assert.Equal(ReturnCode.ZStreamEnd, (ReturnCode) ZLibBasic.inflate(ref inflater, (short) Flush.ZFinish));
				Assert.Equal(ReturnCode.ZOk, (ReturnCode) ZLibBasic.inflateEnd(ref inflater));
				Assert.Equal((ulong) deflatedLength, (ulong) inflater.total_in.Value);
				Assert.Equal((ulong) input.Length, (ulong) inflater.total_out.Value);
				Assert.Equal(input, inflated);
			}
			finally
			{
				inHandle.Free();
				deflatedHandle.Free();
				inflatedHandle.Free();
			}
		}
	}
}
