using System.IO;
using SMProfiles;

namespace SMArchives
{
	/// <summary>
	/// A text file with Windows line ends (CRLF) given with LF line ends, under the same
	/// attributes. The text is read once, when the file is made.
	/// </summary>
	class WindowsTextFile : SMMemoryFile
	{
		public WindowsTextFile(SMFile source) : base(WithLFLineEnds(source), source.GetArchivePath())
		{
			long length = (long)fileAttr[LengthKey];
			foreach (var attribute in source.fileAttr)
				fileAttr[attribute.Key] = attribute.Value;
			fileAttr[LengthKey] = length;
		}

		private static byte[] WithLFLineEnds(SMFile source)
		{
			byte[] data = SMEmlxFile.ReadAll(source);
			MemoryStream converted = new MemoryStream(data.Length);
			for (int i = 0; i < data.Length; i++)
				if (!(data[i] == (byte)'\r' && i + 1 < data.Length && data[i + 1] == (byte)'\n'))
					converted.WriteByte(data[i]);
			return converted.ToArray();
		}
	}
}
