/*
 * Answers a request with a fixed property-list dictionary holding "result" = 1. The reply is
 * framed as a 4-byte length followed by the serialized bytes, written through either an ALStream
 * or a .NET Stream.
 */
using System;
using AutoLoader;
using System.IO;
using System.Collections.Generic;

using SMUtilities;

namespace SMSlingShot.Rocks
{
	public class PasscodeRock : Rock
	{
		public static int ClassRockID()	{ return 23; }
		public override int RockID()	{ return ClassRockID(); }

		/// <summary>
		/// The payload is ignored.
		/// </summary>
		public static PasscodeRock RockWithPayload( object payload ) { return new PasscodeRock(); }

		public override byte[] SerializedResult()
		{
			return PListSerialization.SerializeToBytes(new Dictionary<string, object>() { {"result", 1} }, false);
		}

		public override long SendResultOnStream( object stream )
		{
			byte[] serializedResultToSend = SerializedResult();
			// Any stream that is not an ALStream is cast to Stream, so other types throw
			// InvalidCastException.
			if (stream is ALStream)
				return this._SendResultOnALStream ((ALStream)stream, serializedResultToSend);
			else 
				return this._SendResultOnNETStream ((Stream)stream, serializedResultToSend);
		}

		// Stream Type specific implementations of the common flow
		private long	_SendResultOnALStream(ALStream stream, byte[] serializedResultToSend)
		{
			// GetBytes on an int yields 4 bytes in the machine's byte order.
			byte[] resultLength = BitConverter.GetBytes(serializedResultToSend.Length);
			// The || stops early, so the body is not written if the length write fails; either
			// failure returns -1.
			if (!stream.WriteData(ref resultLength ) || !stream.WriteData(ref serializedResultToSend))
				return -1;
			return serializedResultToSend.Length;
		}

		private long	_SendResultOnNETStream(Stream stream, byte[] serializedResultToSend)
		{
			byte[] resultLength = BitConverter.GetBytes(serializedResultToSend.Length);
			stream.Write (resultLength, 0, resultLength.Length);
			stream.Write (serializedResultToSend, 0, serializedResultToSend.Length);
			// The count excludes the 4 length bytes.
			return serializedResultToSend.Length;
		}
	}
}
