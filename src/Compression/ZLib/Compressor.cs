using System;
using System.Runtime.InteropServices;

namespace ZalriLio.Compression.ZLib
{
	/// <summary>
	/// Base class for compression of data by deflation.
	/// </summary>
	public class Compressor
	{
		#region Constructors and Fields

		private static readonly System.Resources.ResourceManager _rm = new System.Resources.ResourceManager(typeof (Compressor));
		private CompressionLevel _compressionLevel = CompressionLevel.ZDefaultCompression;

		#endregion

		#region Properties

		/// <summary>
		/// The compression level to apply to data compressed by this instance.
		/// </summary>
		public CompressionLevel CompressionLevel
		{
			get { return _compressionLevel; }
			set { _compressionLevel = value; }
		}

		#endregion
		#region Methods

		/// <summary>
		/// Deflates (Compresses) source data and returns the deflated bytes. 
		/// </summary>
		/// <param name="source">The bytes to be compressed.</param>
		/// <returns>The deflated (compressed) bytes</returns>
		public byte[] Compress(byte[] source)
		{
			return Compress(source, source.Length);
		}

		/// <summary>
		/// Deflates (compresses) source data, returning an array of bytes.
		/// </summary>
		/// <param name="source">The uncompressed bytes to compress.</param>
		/// <param name="sourceLength">The number of bytes from the array <paramref name="source"/> to compress.</param>
		/// <returns>The deflated (compressed) bytes.</returns>
		public byte[] Compress(byte[] source, int sourceLength)
		{
			// The bound is 110% of the input plus 13 bytes, so 1000 input bytes give 100 + 1000 +
			// 13 = 1113; the chunk reader rejects a compressed length above this same bound.
			int cLen = (int) (sourceLength*0.1f)+ sourceLength + 12+1;
			byte[] dest = new byte[cLen];

			// cLen goes in as the buffer capacity and comes back as the number of compressed bytes
			// actually written.
			CULong len = new CULong((uint) cLen);
			int rc = ZLibUtil.compress2(dest, ref len, source, new CULong((uint) sourceLength), (int)CompressionLevel);
			cLen = (int) len.Value;
			switch ((ReturnCode) rc)
				{
				case ReturnCode.ZOk:
					// resize
					byte[] data = new byte[cLen];
					// Trims the oversized work buffer to the exact compressed length, so callers
					// may use the array's Length as the block size.
					Array.Copy(dest, 0, data, 0, cLen);
					return data;
				case ReturnCode.ZMemError:
					throw new CompressorException(String.Format(_rm.GetString("ERR_MEMORY"), source.Length));
				case ReturnCode.ZBufError:
					// should never get this - means the output buffer wasn't big enough.
					throw new CompressorException(String.Format(_rm.GetString("ERR_BUFFER"), dest.Length, source.Length));
				case ReturnCode.ZStreamError:
					// The level is named in this message because a level outside the range the
					// native call accepts is reported here.
					throw new CompressorException(String.Format(_rm.GetString("ERR_COMPRESSSTREAM"), CompressionLevel.ToString()));
				default:
					throw new CompressorException(String.Format(_rm.GetString("ERR_RETURNCODE"), source.Length, (ReturnCode) rc));
				}
		}

		/// <summary>
		/// Inflates (decompresses) data to return an array of bytes.
		/// </summary>
		/// <param name="source">The compressed, deflated bytes to be inflated.</param>
		/// <param name="destLen">The supposed length of the inflated bytes - if this value 
		/// is too small, you will get an error reported</param>
		/// <returns>The inflated (decompressed) bytes</returns>
		public byte[] Uncompress(byte[] source, int destLen)
		{
			// buffer to receive uncompressed data
			byte[] dest = new byte[destLen];

			// destLen comes back as the number of bytes actually inflated, which may be fewer than
			// were allocated.
			CULong len = new CULong((uint) destLen);
			int rc = ZLibUtil.uncompress(dest, ref len, source, new CULong((uint) source.Length));
			destLen = (int) len.Value;
			switch ((ReturnCode) rc)
				{
				case ReturnCode.ZOk:
					// if we allocated too much memory, resize the array so that it is of the correct length
					if (destLen < dest.Length)
						{
						byte [] d = new byte[destLen];
						Array.Copy(dest, 0, d, 0, destLen);
						dest = d;
						}
					return dest;
				case ReturnCode.ZMemError:
					throw new CompressorException(String.Format(_rm.GetString("ERR_UNCOMPRESSMEMORY"), source.Length, destLen));
				// A buffer error here means the inflated data did not fit in destLen bytes.
				case ReturnCode.ZBufError:
					throw new CompressorException(String.Format(_rm.GetString("ERR_UNCOMPRESSBUFFER"), dest.Length, source.Length, destLen));
				case ReturnCode.ZDataError:
					throw new CompressorException(String.Format(_rm.GetString("ERR_UNCOMPRESSDATA"), source.Length, destLen));
				default:
					throw new CompressorException(String.Format(_rm.GetString("ERR_UNCOMPRESSRETURNCODE"), source.Length, dest.Length, (ReturnCode) rc));
				}
		}
	}

	#endregion

}
