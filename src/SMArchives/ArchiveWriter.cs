using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using AutoLoader;
using SMUtilities;

namespace SMArchives
{
	/// <summary>
	/// Writes files to an ALStream or a .NET Stream: the magic "SMAR"; a header record (owner,
	/// container folder, compression and any extra attributes); for each file a record of its
	/// attributes followed by its bytes (length attribute, none for folders); with terminate, a
	/// zero length ends the archive. A record is a 4-byte length and a binary property list.
	/// </summary>
	public class ArchiveWriter
	{
		public const string Magic = "SMAR";
		public const string ContainerKey = "container";

		private object _stream;
		private string _owner;
		private string _containerPath;
		private string _compression;
		private Dictionary<string, object> _extraAttributes;
		private bool _terminate;

		/// <summary>
		/// owner and compression fill the files' attributes that lack them; only "lite" (stored as
		/// is) is written.
		/// </summary>
		public ArchiveWriter(object stream, string owner, string containerPath, string compression,
			Dictionary<string, object> extraAttributes, bool terminate)
		{
			_stream = stream;
			_owner = owner;
			_containerPath = containerPath;
			_compression = compression;
			_extraAttributes = extraAttributes;
			_terminate = terminate;
		}

		/// <summary>
		/// The bytes written, or -1 when the stream fails.
		/// </summary>
		public long Write(List<SMFile> files)
		{
			long written = 0;
			try {
				var header = new Dictionary<string, object> { { SMFile.OwnerKey, _owner }, { SMFile.CompressionKey, _compression } };
				if (_containerPath != null)
					header[ContainerKey] = _containerPath;
				if (_extraAttributes != null)
					foreach (KeyValuePair<string, object> entry in _extraAttributes)
						header[entry.Key] = entry.Value;
				written += _Write(Encoding.ASCII.GetBytes(Magic));
				written += _WriteRecord(header);

				foreach (SMFile file in files) {
					var attributes = new Dictionary<string, object>(file.fileAttr);
					attributes.Remove(SMFile.HasBeenTransferedKey);
					if (!attributes.ContainsKey(SMFile.OwnerKey)) attributes[SMFile.OwnerKey] = _owner;
					if (!attributes.ContainsKey(SMFile.CompressionKey)) attributes[SMFile.CompressionKey] = _compression;
					written += _WriteRecord(attributes);
					if (!file.IsDirectory())
						written += _WriteData(file);
					file.TransferedFile();
				}
				if (_terminate)
					written += _Write(BitConverter.GetBytes((uint)0));
			} catch (Exception e) {
				SMLogging.Log("Failed writing archive: {0}", e);
				return -1;
			}
			return written;
		}

		// Exactly the file's length attribute is written: a file that shrank since is padded with
		// zeros, one that grew is cut.
		private long _WriteData(SMFile file)
		{
			long remaining = file.GetFileSize();
			long written = 0;
			byte[] buffer = new byte[65536];
			bool open = file.OpenStream();
			try {
				while (remaining > 0) {
					int want = (int)Math.Min(buffer.Length, remaining);
					int read = open ? file.ReadStream(ref buffer, 0, want) : 0;
					if (read <= 0) {
						Array.Clear(buffer, 0, want);
						read = want;
					}
					byte[] chunk = new byte[read];
					Buffer.BlockCopy(buffer, 0, chunk, 0, read);
					written += _Write(chunk);
					remaining -= read;
				}
			} finally {
				if (open) file.CloseStream();
			}
			return written;
		}

		private long _WriteRecord(Dictionary<string, object> record)
		{
			byte[] plist = PListSerialization.SerializeToBytes(record, false);
			if (plist == null)
				throw new IOException("Could not serialize archive record");
			return _Write(BitConverter.GetBytes((uint)plist.Length)) + _Write(plist);
		}

		private long _Write(byte[] bytes)
		{
			if (_stream is ALStream) {
				if (!((ALStream)_stream).WriteData(ref bytes))
					throw new IOException("Failed to write to the stream");
			} else {
				((Stream)_stream).Write(bytes, 0, bytes.Length);
			}
			return bytes.Length;
		}
	}
}
