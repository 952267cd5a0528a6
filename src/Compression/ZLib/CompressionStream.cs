/*
 * Compresses bytes written to it into a series of independent zlib chunks on an underlying stream,
 * or reads such a series back and returns the uncompressed bytes. The direction is fixed at
 * construction. Writes gather in a chunk buffer. Flush, or a full buffer, compresses the buffer
 * with the Compressor and emits an Int32 uncompressed length, an Int32 compressed length and then
 * the compressed bytes. Reads load one chunk at a time through FillDecompressBuffer, with
 * m_ReadPos and m_WritePos marking consumed and available bytes. Close writes any pending chunk
 * before it may close the underlying stream.
 */
using System;
using System.Resources;
using System.IO;

namespace ZalriLio.Compression.ZLib
{
	public class CompressionStream : Stream
	{

        /// <summary>
        /// The reader must use a chunk size at least as large as the writer's, because
        /// FillDecompressBuffer rejects a chunk whose stated uncompressed length exceeds its own
        /// m_ChunkSize.
        /// </summary>
        public const int DEFAULT_CHUNK_SIZE = 64*1024;

        #region Private fields

        private static readonly ResourceManager _rm = new ResourceManager(typeof(CompressionStream));
		private readonly bool _writeable;

		protected Stream         m_Stream;
		protected BinaryWriter   m_Writer;
		protected BinaryReader   m_Reader;
		/// <summary>
		/// In write mode this holds pending bytes, up to m_ChunkSize of them. In read mode it is
		/// replaced by each decompressed chunk, which may be shorter.
		/// </summary>
		protected byte[]         m_ChunkBuffer;
        protected int            m_ChunkSize = DEFAULT_CHUNK_SIZE;
		protected bool           m_Closed = false;
		/// <summary>
		/// Write mode keeps this at zero, so HasDataToCompress reduces to m_WritePos &gt; 0.
		/// </summary>
		protected int            m_ReadPos = 0;
		protected int            m_WritePos = 0;
		protected Compressor     m_Compressor;
		private long             _position = 0;
        private bool             _closeUnderlyingStreamOnClose = true;

        #endregion

        #region Constructors 

    	public CompressionStream(Stream stream, bool writeable)
            : this(stream, writeable, DEFAULT_CHUNK_SIZE)
            {
			}

		public CompressionStream(Stream stream, bool writeable, int chunkSize)
            {
			m_Stream    = stream;
			// This must be assigned before the CanWrite check below, because CanWrite and CanRead
			// both derive from it.
			_writeable  = writeable;

			if (writeable && !stream.CanWrite)
				{
				throw new ArgumentException(_rm.GetString("ERR_NOTWRITEABLE"));
				}

			if (!writeable && !stream.CanRead)
				{
				throw new ArgumentException(_rm.GetString("ERR_NOTREADABLE"));
				}

			m_ChunkSize = chunkSize;
			m_ChunkBuffer = new byte [m_ChunkSize];
			m_Compressor = new Compressor();

			// Only the reader or the writer is created, matching the direction; the other stays
			// null, and Close relies on that.
			if (this.CanWrite)
				{
				m_Writer = new BinaryWriter(m_Stream);
				}
			else
				{
				m_Reader = new BinaryReader(m_Stream);
				}
            }

		public CompressionStream(Stream stream, bool writeable, long seekOffset, SeekOrigin origin)
            : this(stream, writeable, DEFAULT_CHUNK_SIZE, seekOffset, origin)
            {
            }

		public CompressionStream(Stream stream, bool writeable, int chunkSize, long seekOffset, SeekOrigin origin)
            : this(stream, writeable, chunkSize)
		{
			// The base constructor runs first, so the direction checks and the reader or writer
			// creation happen before the underlying stream is repositioned.
			stream.Seek(seekOffset, origin);
		}

        #endregion 

        #region Public Properties 

        /// <summary>
        /// Both accessors throw on a read stream. Each Flush compresses with the level current at
        /// that moment, so a change affects only chunks flushed after it.
        /// </summary>
        public CompressionLevel CompressionLevel 
            {
			get 
				{
				if (!this.CanWrite)
					{
					throw new NotSupportedException(_rm.GetString("ERR_COMPRESSIONLEVEL")); 
					}
				return m_Compressor.CompressionLevel;
				}
			set 
				{
				if (!this.CanWrite)
					{
					throw new NotSupportedException(_rm.GetString("ERR_COMPRESSIONLEVEL")); 
					}
				m_Compressor.CompressionLevel = value;
				}
			}

		/// <summary>
		/// When false, Close still flushes pending data but leaves the underlying stream and its
		/// BinaryReader or BinaryWriter open.
		/// </summary>
		public bool CloseUnderlyingStreamOnClose
		{
			get {return _closeUnderlyingStreamOnClose;}
			set {_closeUnderlyingStreamOnClose = value;}
		}

		public override bool CanRead
		{
            get {return !_writeable;}
		}

		public override bool CanSeek
		{
			get {return false;}
		}

		public override bool CanWrite
		{
            get {return _writeable;}
        }


		public override long Length {
			get { throw new NotSupportedException(_rm.GetString("ERR_LENGTH")); }
		}


		/// <summary>
		/// Counts uncompressed bytes passed through this stream, not the underlying stream's
		/// position.
		/// </summary>
		public override long Position {
			get { return _position; }
			set { throw new NotSupportedException(_rm.GetString("ERR_POSITION")); }
		}

        #endregion

        #region Write

        /// <summary>
        /// A full chunk is flushed before more bytes are copied, so a chunk filled exactly by the
        /// last copy stays buffered until the next write, Flush or Close. Example with 65,536-byte
        /// chunks: writing 100,000 bytes copies 65,536, flushes that chunk on the next pass, then
        /// copies 34,464 that remain pending.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (!CanWrite)
            {
                throw new NotSupportedException(_rm.GetString("ERR_WRITE"));
            }
            if (m_Closed)
            {
                throw new IOException(_rm.GetString("ERR_CLOSED"));
            }

            if (buffer == null)
            {
                throw new ArgumentNullException(_rm.GetString("ERR_NULLBUFFER"));
            }

            if (offset + count > buffer.Length)
            {
                throw new ArgumentException(string.Format(_rm.GetString("ERR_BUFFER"), buffer.Length, offset + count));
            }

            if (offset < 0 || count < 0)
            {
                throw new ArgumentOutOfRangeException(_rm.GetString("ERR_NEGATIVE"));
            }
            int writtenByteCount = 0;
            while (writtenByteCount < count)
            {
                if (m_WritePos >= m_ChunkSize)
                {
                    Flush();
                }
                var countToWrite = Math.Min(count - writtenByteCount, m_ChunkSize - m_WritePos);
                Array.Copy(buffer, offset, m_ChunkBuffer, m_WritePos, countToWrite);
                offset += countToWrite;
                m_WritePos += countToWrite;
                writtenByteCount += countToWrite;
                _position += countToWrite;
            }
        }

        /// <summary>
        /// Unlike Write, this flushes as soon as the byte fills the chunk. The check before the
        /// store handles a buffer that Write left full.
        /// </summary>
        public override void WriteByte(byte writeThis) 
			{
			if (!this.CanWrite)
				{
				throw new NotSupportedException(_rm.GetString("ERR_WRITE"));
				}

			if (m_Closed)
				{
				throw new IOException(_rm.GetString("ERR_CLOSED"));
				}

			if (m_WritePos >= m_ChunkSize)
				{
				this.Flush();
				}

			m_ChunkBuffer[m_WritePos++] = writeThis;
			_position++;

			if (m_WritePos >= m_ChunkSize)
				{
				this.Flush();
				}
			}

		private bool HasDataToCompress
		{
			get { return m_WritePos - m_ReadPos > 0; }
		}

		/// <summary>
		/// Each call with pending data emits a separate chunk, so frequent flushing yields many
		/// small chunks. With nothing pending, it only flushes the BinaryWriter.
		/// </summary>
		public override void Flush()
		{
			if (!this.CanWrite)
				{
				throw new NotSupportedException(_rm.GetString("ERR_FLUSH"));
				}
			if (m_Closed)
				{
				throw new IOException(_rm.GetString("ERR_CLOSED"));
				}
			if (this.HasDataToCompress)
				{
				// Only the first m_WritePos bytes are compressed, and the header records that
				// count so the reader inflates to the exact size.
				byte[] cdata = m_Compressor.Compress(m_ChunkBuffer, m_WritePos);
				m_Writer.Write(m_WritePos);
				m_Writer.Write(cdata.Length);
				m_Writer.Write(cdata);
				m_WritePos = m_ReadPos = 0;
				}
			m_Writer.Flush();
		}

		#endregion

		#region Read

		/// <summary>
		/// Makes sure unread decompressed bytes are available, loading the next chunk only when the
		/// current one is used up. It returns false when the data ends exactly before a chunk
		/// header.
		/// </summary>
		private bool FillDecompressBuffer()
		{
			if (this.HasDataToCompress)
				{
				return true;
				}

			m_ReadPos = 0;		// no more data in the already-unpacked buffer
			int uncompressedLength;
			try 
				{
				uncompressedLength = m_Reader.ReadInt32();
				}
			catch (EndOfStreamException)
				{
				// Marking the buffer empty makes later calls keep returning false instead of
				// handing out old bytes.
				m_WritePos = 0;
				return false;
				}

			// a chunk never holds more than the chunk size of uncompressed data
			if (uncompressedLength < 0 || uncompressedLength > m_ChunkSize)
				{
				throw new InvalidDataException();
				}

			// attempt to carry on even if the entire block wasn't read - this could be 
			// dangerous if we're trying to read from a network socket.
			int compressedLength;
			byte[] compressedBytes;
			try
				{
				// For a 65,536-byte chunk the limit is 6,553 + 65,536 + 13 = 72,102 bytes, the
				// same size Compressor.Compress allocates for that input.
				compressedLength = m_Reader.ReadInt32();
				// the compressed block fits in the buffer the compressor allocates for it
				if (compressedLength < 0 || compressedLength > (int) (uncompressedLength*0.1f) + uncompressedLength + 12+1)
					{
					throw new InvalidDataException();
					}
				compressedBytes = m_Reader.ReadBytes(compressedLength);
				// The inflated array replaces the buffer instead of filling it, so its length is
				// the actual decompressed size.
				m_ChunkBuffer = m_Compressor.Uncompress(compressedBytes, uncompressedLength);
				m_WritePos = m_ChunkBuffer.Length;
				return true;
				}
			catch (EndOfStreamException eof)
				{
				throw new EndOfStreamException(string.Format(_rm.GetString("ERR_UNEXPECTEDEOF"), eof.Message), eof);
				}
			}

		/// <summary>
		/// Fills the caller's range across as many chunks as needed. It returns fewer than count
		/// bytes only when the compressed data ends, and returns 0 at the end or when count is 0.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count)
			{
			if (!this.CanRead)
				{
				throw new NotSupportedException(_rm.GetString("ERR_READ"));
				}

			if (m_Closed)
				{
				throw new IOException(_rm.GetString("ERR_CLOSED"));
				}

			if (buffer == null)
				{
				throw new ArgumentNullException(_rm.GetString("ERR_NULLBUFFER"));
				}

			if (offset + count > buffer.Length)
				{
				throw new ArgumentException(string.Format(_rm.GetString("ERR_BUFFER"), buffer.Length, offset+count));
				}

			if (offset < 0 || count < 0)
				{
				throw new ArgumentOutOfRangeException(_rm.GetString("ERR_NEGATIVE"));
				}

			int read = 0;
			while (read < count && this.FillDecompressBuffer())
				{
				int n = Math.Min(count - read, m_WritePos - m_ReadPos);
				Array.Copy(m_ChunkBuffer, m_ReadPos, buffer, offset, n);
				m_ReadPos += n;
				offset += n;
				read += n;
				_position += n;
				}

			return read;
			}
		
		public override int ReadByte()
			{
			if (!this.CanRead)
				{
				throw new NotSupportedException(_rm.GetString("ERR_READ"));
				}

			if (m_Closed)
				{
				throw new IOException(_rm.GetString("ERR_CLOSED"));
				}

			if (!this.FillDecompressBuffer())
				{
				return -1;
				}

			int b = m_ChunkBuffer[m_ReadPos++];
			_position++;
			return b;
			}

        #endregion

        #region Seek 

		public override long Seek(long offset, SeekOrigin origin)
		{
			// Seek is only supported where there is no actual change of 
			// position (seeking zero bytes from the current position)
			if (0 == offset && SeekOrigin.Current == origin)
			{
				return this.Position;
			}

			throw new NotSupportedException(_rm.GetString("ERR_SEEK"));
		}

        #endregion

        #region SetLength
		public override void SetLength(long length)
			{
			// can't retrospectively change the Length of a read stream,
			// and it makes no sense on a write stream
			throw new NotSupportedException(_rm.GetString("ERR_LENGTH"));
			}
        #endregion

        #region Close 
        
        /// <summary>
        /// Errors from the final Flush still propagate, but the finally block marks the stream
        /// closed and drops its fields either way. If Flush throws, the writer close is skipped,
        /// and the underlying stream is still closed in the finally block, with its IOException
        /// ignored.
        /// </summary>
        public override void Close()
			{
			if (m_Closed)
				{
				// this makes it safer to call Close() more than once, e.g. from
				// a using block of C# or Dispose(true) methods
				return;
				}
			try
				{
				if (this.CanWrite)
                    {
                    Flush();
				    }
                if (_closeUnderlyingStreamOnClose)
                    {
                    if (m_Writer != null)
                        {
                        m_Writer.Close();
                        }
                    if (m_Reader != null)
                        {
                        m_Reader.Close();
                        }
				    }
				}
			finally 
				{
				m_Closed = true;

				if (this._closeUnderlyingStreamOnClose)
					{
					if (m_Stream != null)
						{
						try
							{
							m_Stream.Close();
							}
						catch (IOException)
							{
							}
						}
				    }

                m_Writer = null;
				m_Reader = null;
				m_ChunkBuffer = null;
				m_Compressor = null;
				m_Stream = null;
				}
		    }

        #endregion 
	}
}
