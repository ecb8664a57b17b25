using System;
using System.IO;
using System.Text;
using SMNativeUtils;
using SMUtilities;

namespace AutoLoader
{
	/// <summary>
	/// Manages data for a mux'd stream
	/// </summary>
	public class ALStream
	{
		private SMPipe _upStream;
		private SMPipe _downStream;
		private Stream _stream;
		private UInt32 _streamID;
		private String _name;
		private ALStreamMode _mode;
		// Raw traffic counts include our (AL) headers and muxer overhead
		// Encryption overhead isn't captured here, but is captured on the socket
		private UInt64 _rawBytesWritten;
		private UInt64 _rawBytesRead;
		private UInt64 _muxerOverheadBytes;


		/// <summary>
		/// Pipe mode: reads come from the upstream pipe and writes go to the downstream pipe.
		/// </summary>
		public ALStream( UInt32 streamID, String name )
		{
			_streamID = streamID;
			_name = name;
			_upStream = new SMPipe();
			_downStream = new SMPipe();
			_mode = ALStreamMode.ALStreamModeIndirect;
			if( _name == null )
				_name = "Unnamed stream";
		}

		/// <summary>
		/// Stream mode: no pipes are created and a null name is kept as is.
		/// </summary>
		public ALStream( UInt32 streamID, String name, Stream stream )
		{
			_streamID = streamID;
			_name = name;
			_stream = stream;
			_mode = ALStreamMode.ALStreamModeIndirect;			
		}
		
		public ALStreamMode Mode
		{
			get { return _mode; }
			set { _mode = value; }
		}
		
		// Reads specified amount of data from the upstream pipe
		public Byte[] ReadDataOfLength( int length )
		{
			// Returns a full buffer of length bytes or null, never partial data.
			Byte[] data = new Byte[length];
			try {
				if( _stream == null ) {
					if( !_upStream.Read( ref data, 0, length ) )
						throw new IOException( String.Format( "Failed to read from pipe: {0}: {1}", this, SMNativeUtilities.GetLastError() ) );
				}
				else {
					// Based on ALNoSecurityProvider's implementation:
					int read = 0, bytesRead = 0;
					// Stream.Read may return short counts, so keep reading; 0 means the stream
					// ended early.
					while( read < length ) {
						bytesRead = _stream.Read( data, read, (length - read) );
						if( bytesRead <= 0 )
							throw new IOException( String.Format( "Failed to read from stream: {0}", this ) );
						read += bytesRead;
					}
				}
			} catch( Exception e ) {
				SMLogging.Log( "Exception in ReadDataOfLength {0}: {1}", _streamID, e );
				return null;
			}
			return data;
		}

		/// <summary>
		/// Writes specifed amount of data to the downstream pipe (with header)
		/// </summary>
		/// <remarks>
		/// Convenience method to call full method below with includeHeader = true
		/// </remarks>
		public bool WriteData( ref Byte[] bytes )
		{
			return WriteData( ref bytes, 0, bytes.Length );
		}

		// Convenience method to call full method below with includeHeader = true
		public bool WriteData( ref Byte[] bytes, int offset, int length )
		{
			return WriteData( ref bytes, offset, length, true );
		}
		
		// Writes specifed amount of data to the downstream pipe
		public bool WriteData( ref Byte[] bytes, int offset, int length, bool includeHeader )
		{
			bool ok = true;
			try {
				// The header is the payload length as 4 bytes in host byte order, written ahead of
				// the payload.
				Byte[] header = BitConverter.GetBytes( (uint)length );
				if( _stream == null ) {
					if( includeHeader && !_downStream.Write( ref header, 0, header.Length ) )
						throw new IOException( String.Format( "Failed to write header to pipe: {0}: {1}", this, SMNativeUtilities.GetLastError() ) );
					if( !_downStream.Write( ref bytes, offset, length ) )
						throw new IOException( String.Format( "Failed to write header to pipe: {0}: {1}", this, SMNativeUtilities.GetLastError() ) );
				}
				else {
					try {
						if( includeHeader )
							_stream.Write( header, 0, header.Length );
						_stream.Write( bytes, offset, length );
					} catch( Exception e ) {
						SMLogging.Log( "Exception in WriteData {0}: {1}", _streamID, e );
						ok = false;
					}
				}
			} catch( Exception e ) {
				SMLogging.Log( "Exception in WriteData {0}: {1}", _streamID, e );
				ok = false;
			}
			// Failures are logged and reported as false, never thrown.
			return ok;
		}

		public SMPipe _UpStream { get { return _upStream; } }
		public SMPipe _DownStream { get { return _downStream; } }
		public Stream _Stream { get { return _stream; } }
		public UInt32 _StreamID { get { return _streamID; } }
		
		// Capture AL counts
		public ulong RawBytesWritten { get { return _rawBytesWritten; } }
		public void _AddRawBytesWritten( ulong rawBytesWritten ) { _rawBytesWritten += rawBytesWritten; }
		public ulong RawBytesRead { get { return _rawBytesRead; } }
		public void _AddRawBytesRead( ulong rawBytesRead ) { _rawBytesRead += rawBytesRead; }
		
		// Capture muxer overhead counts
		public ulong MuxerOverheadBytes { get { return _muxerOverheadBytes; } }
		public void _AddMuxerOverheadBytes( ulong muxerOverhead ) { _muxerOverheadBytes += muxerOverhead; }
	}
	
}
