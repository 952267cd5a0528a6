using System;
using System.Runtime.InteropServices;

namespace ZalriLio.Compression.ZLib
{
	#region Enumerated Types
	/// <summary>
	/// Compression levels which may be used by the ZLib (deflater) algorithm
	/// </summary>
	public enum CompressionLevel
	{
		/// <summary>
		/// No compression.
		/// </summary>
		ZNoCompression			= 0,
		/// <summary>
		/// Fastest method of compression
		/// </summary>
		ZBestSpeed				= 1,
		/// <summary>
		/// Highest level/slowest performance method of compression.
		/// </summary>
		ZBestCompression		= 9,
		/// <summary>
		/// The default compression level to use.
		/// </summary>
		ZDefaultCompression		= -1
	}

	/// <summary>
	/// Constants used in controlling the deflate compression.
	/// </summary>
	public enum CompressionStrategy
	{
		/// <summary>
		/// For data which is more random, and cannot be compressed so well by the standard 
		/// Ziv-Lempel (LZ77) algorithm (which does a lot of string matching).
		/// </summary>
		ZFiltered	= 1,
		/// <summary>
		/// Only return huffman coding.
		/// </summary>
		ZHuffmanOnly= 2,
		/// <summary>
		/// Runlength encoding only - only returns runs of the data.
		/// Similar to the Huffman-only approach for random data, but encodes the string length / length
		/// more efficiently.
		/// </summary>
		ZRle		= 3,
		/// <summary>
		/// Use the <i>default</i> strategy - a balance between the LZ77 algorithm and huffman
		/// coding of the output data stream.
		/// </summary>
		ZDefaultStrategy = 0
	}

	/// <summary>
	/// Method by which the input data is compressed.
	/// </summary>
	public enum DeflateCompressionMethod
	{
		/// <summary>
		/// Data is deflated.
		/// </summary>
		ZDeflated = 8
	}

	/// <summary>
	/// Whether data being passed as input to a deflatestream is in an ASCII or binary format.
	/// </summary>
	public enum DataType
	{
		/// <summary>
		/// Input data is in binary format.
		/// </summary>
		ZBinary   = 0,
		/// <summary>
		/// Input data is in ASCII format.
		/// </summary>
		ZAscii	  = 1,
		/// <summary>
		/// The format of the input data is unknown - i.e. the caller does not know whether it is
		/// ASCII or binary format data.
		/// </summary>
		ZUnknown  = 2 
	}

	/// <summary>
	/// Flags for streams to be deflated or inflated. Indicate to the (de)compression algorithm
	/// as to what occurs after the end of a stream of data is received - i.e. whether it should
	/// wait for more data in the stream or complete the operation.
	/// </summary>
	public enum Flush
	{
		/// <summary>
		/// No flush.
		/// </summary>
		ZNoFlush	   = 0,
		/// <summary>
		/// Partial flush.
		/// </summary>
		ZPartialFlush  = 1,
		/// <summary>
		/// Synchronous flush - used where windows of data should be discrete from one
		/// segment of data to the next.
		/// </summary>
		ZSyncFlush	   = 2,
		/// <summary>
		/// Full flush - as per <see cref="ZSyncFlush"/> above.
		/// </summary>
		ZFullFlush	   = 3,
		/// <summary>
		/// Finish.
		/// </summary>
		ZFinish		   = 4,
		/// <summary>
		/// Block flush.
		/// </summary>
		ZBlock		   = 5
	}

	/// <summary>
	/// Return codes resulting from calls to the ZLib compression/decompression wrappers.
	/// </summary>
	public enum ReturnCode
	{
		/// <summary>
		/// Everything went according to plan.
		/// </summary>
		ZOk				= 0,
		/// <summary>
		/// stream end (...if this is not the last stream to process!)
		/// </summary>
		ZStreamEnd		= 1,
		/// <summary>
		/// Occurs when inflating a compressed <i>format</i> of data which relies on a compressed 
		/// Huffman table being received in another data stream - the data being passed to ZLib
		/// did not contain the required dictionary/huffman tables.
		/// </summary>
		ZNeedDict		= 2,
		/// <summary>
		/// Generic error code.
		/// </summary>
		ZErrNo			= -1,
		/// <summary>
		/// Stream error
		/// </summary>
		ZStreamError	= -2,
		/// <summary>
		/// Invalid, corrupt or otherwise out of range data has been passed as an argument.
		/// </summary>
		ZDataError		= -3,
		/// <summary>
		/// Not enough memory to complete the operation.
		/// </summary>
		ZMemError		= -4,
		/// <summary>
		/// Out of buffer - buffer was not large enough to read/store all the data required.
		/// </summary>
		ZBufError		= -5,
		/// <summary>
		/// ZLib library version is not compatible with the one required by the caller.
		/// </summary>
		ZVersionError	= -6
	}
	#endregion

	#region z_stream Structure definition
	/// <summary>
	/// Implementation of the ZLib z_stream structure.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)]
	public struct z_stream
	{
		/// <summary>
		/// Stream pointer to next input data
		/// </summary>
		public IntPtr next_in; 
		/// <summary>
		/// Available input data (in bytes)
		/// </summary>
		public uint avail_in;
		/// <summary>
		/// Total input bytes read
		/// </summary>
		public CULong total_in;
		/// <summary>
		/// Stream pointer to next output data 
		/// </summary>
		public IntPtr next_out;
		/// <summary>
		/// Available output data
		/// </summary>
		public uint avail_out;
		/// <summary>
		/// Total output bytes written to the output stream.
		/// </summary>
		public CULong total_out;
		/// <summary>
		/// Pointer to last error message
		/// </summary>
		public IntPtr msg;        
		/// <summary>
		/// Internal state of the library, not visible to applications
		/// </summary>
		public IntPtr state;
		/// <summary>
		/// Function used to allocate the internal state (zero for the default)
		/// </summary>
		public IntPtr zalloc;
		/// <summary>
		/// Function used to free the internal state (zero for the default)
		/// </summary>
		public IntPtr zfree;
		/// <summary>
		/// Private data object passed to zalloc and zfree
		/// </summary>
		public IntPtr opaque;
		/// <summary>
		/// Best guess about the data type - Binary or Text
		/// </summary>
		public int data_type;   
		/// <summary>
		/// Adler 32 value of the uncompressed data
		/// </summary>
		public CULong adler; 
		/// <summary>
		/// Reserved
		/// </summary>
		public CULong reserved; 
	};
	#endregion
}
