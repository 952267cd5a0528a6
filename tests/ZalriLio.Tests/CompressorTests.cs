/*
 * Tests the one-shot Compressor on a 1200-byte ASCII text made mostly of two long runs. The text
 * is compressed and restored, and a level of 42 is refused with its number in the message.
 * Uncompress is checked with an output limit that is too small and with input that is not
 * compressed.
 */
using System.Text;
using Xunit;
using ZalriLio.Compression.ZLib;

namespace ZalriLio.Tests
{
	public class CompressorTests
	{
		private static readonly byte[] _text = Encoding.ASCII.GetBytes(new string('a', 600) + "zlib round trip" + new string('b', 585));

		[Fact]
		public void CompressAndUncompressRoundTripAtChosenLevel()
		{
			Compressor compressor = new Compressor();
			compressor.CompressionLevel = CompressionLevel.ZBestCompression;
			byte[] compressed = compressor.Compress(_text);

			Assert.True(compressed.Length < _text.Length);
			// The second argument is the output capacity, here 100 bytes more than the expected
			// length.
			Assert.Equal(_text, compressor.Uncompress(compressed, _text.Length + 100));
		}

		[Fact]
		public void LevelRefusedByZLibNamesTheLevel()
		{
			Compressor compressor = new Compressor();
			compressor.CompressionLevel = (CompressionLevel) 42;

			CompressorException ex = Assert.Throws<CompressorException>(() => compressor.Compress(_text));
			Assert.Contains("42", ex.Message);
		}

		[Fact]
		public void UncompressReportsTooSmallBufferAndBadData()
		{
			Compressor compressor = new Compressor();
			byte[] compressed = compressor.Compress(_text);

			CompressorException tooSmall = Assert.Throws<CompressorException>(() => compressor.Uncompress(compressed, 10));
			Assert.Contains("too small", tooSmall.Message);
			// Plain text is not valid compressed data, so it is refused even with 2000 bytes of
			// room.
			Assert.Throws<CompressorException>(() => compressor.Uncompress(_text, 2000));
		}
	}
}
