/*
 * Passes data through unchanged on the stream handed to InitializeSecurityOnStream, which must run
 * first because every read and write uses that stored stream; the role is ignored. Failures are
 * logged and returned as false rather than thrown.
 */
using System;
using System.IO;
using SMUtilities;

namespace AutoLoader
{
	/// <summary>
	/// Simple implementation of an ISecurityProvider. No security provided.
	/// </summary>
	internal class ALNoSecurityProvider : ISecurityProvider
	{
		private Stream _stream;

		public override bool InitializeSecurityOnStream( Stream stream, ALSecurityRole role )
		{
			this._stream = stream;
			return true; // Nothing to do
		}

		public override bool ReadData( ref Byte[] bytes, int length )
		{
			int read = 0, bytesRead = 0;
			try {
				// Stream.Read may return fewer bytes than asked, so this loops until length is
				// filled; for example, a length of 8 may arrive as 5 then 3. A zero return means
				// the stream ended early.
				while( read < length ) {
					bytesRead = _stream.Read( bytes, read, (length - read) );
					if( bytesRead <= 0 ) {
						SMLogging.Log( "ReadData failed prematurely ({0}/{1})", read, length );
						return false;
					}
					read += bytesRead;
				}
			} catch( Exception e ) {
				SMLogging.Log( "ReadData exception: {0}: {1}", length, e );
				return false;
			}
			return read == length;
		}

		public override bool WriteData( ref Byte[] bytes )
		{
			return WriteData( ref bytes, bytes.Length );
		}

		public override bool WriteData( ref Byte[] bytes, int length )
		{
			try {
				_stream.Write( bytes, 0, length );
				
				return true;
			} catch( Exception e ) {
				SMLogging.Log( "WriteData exception: {0}: {1}", bytes.Length, e );
				return false;
			}
		}
		
		public override Stream _Stream()
		{
			return _stream;
		}
	}
}
