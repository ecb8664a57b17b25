using System.Collections.Generic;
using System.IO;
using System.Text;
using SMProfiles;
using SMUtilities;

namespace SMArchives
{
	/// <summary>
	/// A mail message as an .emlx file: a line with the message's byte count, the message, then an
	/// XML property list of its attributes (with "remote-id" when the server's id is known).
	/// </summary>
	class SMEmlxFile : SMMemoryFile
	{
		public SMEmlxFile(SMFile message, Dictionary<string, object> attributes, string remoteID, string archiveURL)
			: base(Emlx(message, attributes, remoteID), archiveURL)
		{
			fileAttr[ModTimeKey] = message.GetModTime();
		}

		private static byte[] Emlx(SMFile message, Dictionary<string, object> attributes, string remoteID)
		{
			byte[] body = ReadAll(message);
			var plist = attributes == null ? new Dictionary<string, object>() : new Dictionary<string, object>(attributes);
			if (remoteID != null)
				plist["remote-id"] = remoteID;
			MemoryStream emlx = new MemoryStream();
			byte[] count = Encoding.ASCII.GetBytes(body.Length + "\n");
			emlx.Write(count, 0, count.Length);
			emlx.Write(body, 0, body.Length);
			byte[] plistBytes = PListSerialization.SerializeToBytes(plist, true);
			emlx.Write(plistBytes, 0, plistBytes.Length);
			return emlx.ToArray();
		}

		/// <summary>
		/// The file's bytes; none when it can't be opened.
		/// </summary>
		internal static byte[] ReadAll(SMFile file)
		{
			MemoryStream data = new MemoryStream();
			byte[] buffer = new byte[65536];
			if (file.OpenStream()) {
				try {
					int read;
					while ((read = file.ReadStream(ref buffer, 0, buffer.Length)) > 0)
						data.Write(buffer, 0, read);
				} finally {
					file.CloseStream();
				}
			}
			return data.ToArray();
		}
	}
}
