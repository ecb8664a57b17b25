using System;
using System.IO;

namespace AutoLoader
{
	
	/// <summary>
	/// Implement to transform stream data (security, compression, etc.)
	/// </summary>
	public abstract class ISecurityProvider
	{
		public abstract bool InitializeSecurityOnStream( Stream stream, ALSecurityRole role );
		/// <summary>
		/// The shown implementations return true only after exactly length bytes have arrived.
		/// </summary>
		public abstract bool ReadData( ref Byte[] bytes, int length );
		public abstract bool WriteData( ref Byte[] bytes );
		public abstract bool WriteData( ref Byte[] bytes, int length );
		public abstract Stream _Stream();
	}
}
