using System;
using System.Collections.Generic;
using System.Threading;

namespace SMUtilities
{
	/// <summary>
	/// A blocking in-process pipe. Write waits until its bytes have been read (false when the read
	/// side ends first); Read waits until all the bytes asked for have been written, and gives false
	/// once the pipe is closed before that. Close and _CloseRead (the muxer's, when its
	/// connection ends) both end the pipe: writes fail, waiting readers wake, and what was written
	/// before can still be read.
	/// </summary>
	public class SMPipe
	{
		private readonly Queue<byte[]> _chunks = new Queue<byte[]>();
		private int _headOffset = 0;
		private long _available = 0;
		private long _totalWritten = 0;
		private long _totalRead = 0;
		private long _handedOn = 0;
		private bool _writeClosed = false;
		private bool _readClosed = false;

		public bool Write(ref byte[] bytes, int offset, int count)
		{
			lock (_chunks) {
				if (_writeClosed || _readClosed)
					return false;
				if (count > 0) {
					byte[] chunk = new byte[count];
					Buffer.BlockCopy(bytes, offset, chunk, 0, count);
					_chunks.Enqueue(chunk);
					_available += count;
					Monitor.PulseAll(_chunks);
				}
				long written = _totalWritten += count;
				while (_totalRead < written && !_readClosed)
					Monitor.Wait(_chunks);
				return _totalRead >= written;
			}
		}

		public bool Read(ref byte[] bytes, int offset, int count)
		{
			lock (_chunks) {
				// The reader comes back once it has dealt with what it read before
				_handedOn = _totalRead;
				Monitor.PulseAll(_chunks);
				while (_available < count && !_writeClosed && !_readClosed)
					Monitor.Wait(_chunks);
				if (_available < count)
					return false;
				while (count > 0) {
					byte[] head = _chunks.Peek();
					int n = Math.Min(count, head.Length - _headOffset);
					Buffer.BlockCopy(head, _headOffset, bytes, offset, n);
					offset += n;
					count -= n;
					_available -= n;
					_totalRead += n;
					_headOffset += n;
					if (_headOffset == head.Length) {
						_chunks.Dequeue();
						_headOffset = 0;
					}
				}
				Monitor.PulseAll(_chunks);
				return true;
			}
		}

		/// <summary>
		/// Waits until the reader has come back for more after all that was written, or the pipe
		/// has ended.
		/// </summary>
		public void WaitUntilHandedOn()
		{
			lock (_chunks) {
				while (_handedOn < _totalWritten && !_writeClosed && !_readClosed)
					Monitor.Wait(_chunks);
			}
		}

		/// <summary>
		/// True once Close was called.
		/// </summary>
		public bool IsClosed { get { lock (_chunks) { return _writeClosed; } } }

		public void Close()
		{
			lock (_chunks) {
				_writeClosed = true;
				Monitor.PulseAll(_chunks);
			}
		}

		public void _CloseRead()
		{
			lock (_chunks) {
				_readClosed = true;
				Monitor.PulseAll(_chunks);
			}
		}
	}
}
