/*
 * Adds seeking and random access to any stream by reading the whole underlying stream, if it is
 * readable, into an in-memory list of bytes at construction. All reads, writes, seeks and length
 * changes then act only on that list, with _position as the cursor, and Flush does nothing. Close
 * writes the list back only if something was written and the underlying stream is writable, then
 * closes the underlying stream.
 */
using System;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Collections;

namespace ZalriLio.IO
{
	public class SeekableBufferingStream : Stream
	{
		private Stream 	_underlying;
		/// <summary>
		/// Holds one boxed byte per element, and its Count is the stream's Length.
		/// </summary>
		private IList	_buffer;
		/// <summary>
		/// Any Write or WriteByte sets this, as does a SetLength that changes the length; it
		/// decides whether Close writes the list back.
		/// </summary>
		private bool	_hasBeenWritten;
		private bool	_isClosed;
		private int		_position;
		
		private static readonly ResourceManager _rm = new ResourceManager("ZalriLio.Compression.ZLib.SeekableBufferingStream",
            Assembly.GetAssembly(typeof(SeekableBufferingStream)));


		public SeekableBufferingStream(Stream stream) : this(stream, 1024)
		{}

		public SeekableBufferingStream(Stream stream, int bufferCapacity)
		{
			_underlying = stream;
			_buffer = new ArrayList(bufferCapacity);
			// A stream that cannot be read starts empty. Otherwise the loop reads until Read
			// returns 0, so construction blocks until the underlying stream ends.
			if (_underlying.CanRead)
			{
				byte[] readBuffer = new byte[256];
				int readSize;
				while ( ( readSize = _underlying.Read(readBuffer, 0, 256) ) > 0)
				{
					for (int i = 0; i < readSize; i++)
					{
						_buffer.Add(readBuffer[i]);
					}
				}
			}
		}

		#region CanRead/CanSeek
		public override bool CanRead
		{
			get
			{
				if (_isClosed) throw new IOException(_rm.GetString("ERR_CLOSED"));
				return true;
			}
		}

		public override bool CanSeek
		{
			get
			{
				if (_isClosed) throw new IOException(_rm.GetString("ERR_CLOSED"));
				return true;
			}
		}

		public override bool CanWrite
		{
			get
			{
				if (_isClosed) throw new IOException(_rm.GetString("ERR_CLOSED"));
				return _underlying.CanWrite;
			}
		}



		public override long Length
		{
			get
			{
				if (_isClosed) throw new IOException(_rm.GetString("ERR_CLOSED"));
				return _buffer.Count;
			}
		}

		#endregion

		public override long Position
		{
			get
			{
				if (_isClosed) throw new IOException(_rm.GetString("ERR_CLOSED"));
				return _position;
			}
			// Unlike Seek, this setter accepts positions past the end and does not check for a
			// closed stream. Read there returns 0, and Write first pads the gap with zeros.
			set
			{
				if (value < 0 || value > Int32.MaxValue)
				{
					throw new ArgumentOutOfRangeException(_rm.GetString("ERR_OUTOFRANGE"));
				}
				_position = (int) value;
			}
		}

		#region Read / ReadByte / Seek

		public override int Read(byte[] buffer, int offset, int count)
		{
			// sanity check the arguments
			if(buffer == null) 
			{
				throw new ArgumentNullException(_rm.GetString("ERR_BUFFERNULL"));
			}
			if(offset + count > buffer.Length ) 
			{
				throw new ArgumentException(string.Format(_rm.GetString("ERR_EXCEEDSLENGTH"), offset, count, buffer.Length )); 
			}
			if(offset < 0 || count < 0) 
			{
				throw new ArgumentOutOfRangeException(_rm.GetString("ERR_NEGATIVE"));
			}

			if (_isClosed) throw new IOException(_rm.GetString("ERR_CLOSED"));

			// A position at or past the end copies nothing and returns zero.
			int noToRead = Math.Max(0, Math.Min(count, _buffer.Count - _position));

			for (int i = 0; i < noToRead; i++)
			{
				buffer[offset+i] = (byte) _buffer[_position + i];
			}

			_position += noToRead;
			return noToRead;
		}
		
		public override int ReadByte()
		{
			if (_isClosed) throw new IOException(_rm.GetString("ERR_CLOSED"));
			if (Position >= Length) 
			{
				return -1;
			}

			return (byte) _buffer[_position++];
		}

		/// <summary>
		/// Every origin must land within 0 to Length inclusive, or an IOException is thrown; the
		/// new position is returned.
		/// </summary>
		public override long Seek(long offset, SeekOrigin origin)
		{
			if (_isClosed) throw new IOException(_rm.GetString("ERR_CLOSED"));
			// seek relative to the start, the current or the end
			switch (origin)
			{
				case SeekOrigin.Begin:
					// seek from the start
					if (offset < 0 || offset > Length)
					{
						throw new IOException(_rm.GetString("ERR_OUTOFRANGE"));
					}
					_position = (int) offset;
					break;
				case SeekOrigin.Current:
					if (_position + offset < 0 || _position + offset > Length)
					{
						throw new IOException(_rm.GetString("ERR_OUTOFRANGE"));
					}
					_position += (int) offset;
					break;
				case SeekOrigin.End:
					// Offsets from End count from Length: offset 0 on a 10-byte buffer gives
					// position 10.
					if (Length + offset < 0 || Length + offset > Length)
					{
						throw new IOException(_rm.GetString("ERR_OUTOFRANGE"));
					}
					_position = _buffer.Count + (int) offset;
					break;
                default:
                    throw new IOException(String.Format(_rm.GetString("ERR_SEEKORIGIN"), origin));
            }
			return _position;
		}
		#endregion
		
		#region SetLength
		/// <summary>
		/// Truncates by removing bytes from the end, or extends with zero bytes. The position is
		/// left unchanged, so it may end up past the new end. An unchanged length returns before
		/// the range check and does not mark the stream as written.
		/// </summary>
		public override void SetLength(long length)
		{
			if (_isClosed) throw new IOException(_rm.GetString("ERR_CLOSED"));
			if (!CanWrite) throw new NotSupportedException(_rm.GetString("ERR_NOTWRITEABLE"));

			if (_buffer.Count == length) return;

			if (length > Int32.MaxValue || length < 0)
			{
				throw new ArgumentOutOfRangeException(_rm.GetString("ERR_OUTOFRANGE"));
			}

			if (length < _buffer.Count)
			{
				for (int i = _buffer.Count - (int) length; i > 0; i--)
				{
					_buffer.RemoveAt(_buffer.Count - 1);
				}
			}
			else
			{
				for (int i = (int) length - _buffer.Count; i > 0; i--)
				{
					_buffer.Add((byte) 0x00);
				}
			}
			_hasBeenWritten = true;
		}
		#endregion

		#region Write(...)
		public override void Write(byte[] buffer, int offset, int count)
		{
			if(buffer == null) 
			{
				throw new ArgumentNullException(_rm.GetString("ERR_BUFFERNULL"));
			}
			if(offset + count > buffer.Length ) 
			{
				throw new ArgumentException(string.Format(_rm.GetString("ERR_EXCEEDSLENGTH"), offset, count, buffer.Length )); 
			}
			if(offset < 0 || count < 0) 
			{
				throw new ArgumentOutOfRangeException(_rm.GetString("ERR_NEGATIVE"));
			}
			if (!CanWrite) throw new NotSupportedException(_rm.GetString("ERR_NOTWRITEABLE"));
			if (_isClosed) throw new IOException(_rm.GetString("ERR_CLOSED"));
			// A position past the end is first padded with zero bytes up to it.
			if (_position > _buffer.Count) SetLength(_position);

			// Overwrites existing bytes up to the end, then appends the rest. Example: with 5
			// bytes stored and position 3, writing 4 bytes replaces bytes 3 and 4, appends 2, and
			// leaves both length and position at 7.
			for (int i = 0; i < count; i++)
			{
				if (_position < _buffer.Count)
				{
					_buffer[_position] = buffer[offset + i];
				}
				else 
				{
					_buffer.Add(buffer[offset + i]);
				}
				_position++;
			}
			_hasBeenWritten = true;
		}

		public override void WriteByte(byte data)
		{
			if (_isClosed) throw new IOException(_rm.GetString("ERR_CLOSED"));
			if (!CanWrite) throw new NotSupportedException(_rm.GetString("ERR_NOTWRITEABLE"));
			if (_position > _buffer.Count) SetLength(_position);

			if (_position < _buffer.Count)
			{
				_buffer[_position] = data;
			}
			else 
			{
				_buffer.Add(data);
			}
			_position++;
			_hasBeenWritten = true;
		}
		#endregion

		public override void Flush()
		{
			// do nothing
		}

		/// <summary>
		/// Copies up to one block of bytes from the internal buffer, starting at
		/// offsetInBuffer, into the given block.
		/// </summary>
		private void _writeBytes(byte[] buffer, int offsetInBuffer)
		{
			int k = 0;
			int bufLen = buffer.Length;
			int bufferCount = _buffer.Count;
			// Stops at the end of the list, so the last block's tail still holds bytes from the
			// previous block; _flush writes only the valid prefix.
			for (int j = offsetInBuffer; k < bufLen && j < bufferCount; k++, j++)
			{
				buffer[k] = (byte) _buffer[j];
			}
		}

		/// <summary>
		/// When the underlying stream can seek, the whole list is rewritten from its start.
		/// Otherwise the bytes go wherever the underlying stream currently stands.
		/// </summary>
		private void _flush()
		{
			if (_underlying.CanSeek)
			{
				// sometimes seek fails - catch exception, and seek this way instead
				try
				{
					_underlying.Position = 0;
				}
				catch (Exception)
				{
					_underlying.Seek(0, SeekOrigin.Begin);
				}
			}

			byte[] buff = new byte[256];
			// Example: 600 bytes are written as blocks of 256, 256 and 88.
			for (int i = 0, count = _buffer.Count; i < count; i += 256)
			{
				_writeBytes(buff, i);
				_underlying.Write(buff, 0, Math.Min(256, count - i));
			}
			// A buffer shrunk by SetLength leaves no old bytes behind its end.
			if (_underlying.CanSeek && _underlying.Length > _buffer.Count) _underlying.SetLength(_buffer.Count);

			// reset the position to the end of the file
			_position = _buffer.Count;
		}

		#region Close

		/// <summary>
		/// A second call returns at once. The underlying stream is closed whether or not anything
		/// was written back. Afterwards, every member that checks _isClosed throws IOException.
		/// </summary>
		public override void Close()
		{
			if (_isClosed) return;
			if (_hasBeenWritten)
			{
				if (CanWrite)
				{
					_flush();
				}
			}

			_underlying.Close();
			_buffer.Clear();

			_underlying = null;
			_buffer = null;
            _isClosed = true;
            _hasBeenWritten = false;
        }

        #endregion
    }
}
