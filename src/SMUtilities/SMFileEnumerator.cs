using System.Collections.Generic;
using System.IO;

namespace SMUtilities
{
	/// <summary>
	/// An entry of a folder, as SMFileEnumerator gives it.
	/// </summary>
	public class SMEnumeratorFile
	{
		public string name;
		public string fullPath;
		public bool isDirectory;
		public bool isHidden;
	}

	/// <summary>
	/// Gives a folder's entries one at a time (not its subfolders'). The folder is opened at the
	/// first GetNextFile, so a missing one throws there and not here.
	/// </summary>
	public class SMFileEnumerator
	{
		private string _path;
		private IEnumerator<string> _entries;

		public SMFileEnumerator(string path)
		{
			_path = path;
		}

		/// <summary>
		/// The next entry, or null after the last.
		/// </summary>
		public SMEnumeratorFile GetNextFile()
		{
			if (_entries == null)
				_entries = Directory.EnumerateFileSystemEntries(_path).GetEnumerator();
			if (!_entries.MoveNext())
				return null;
			string entry = _entries.Current;
			FileAttributes attributes = File.GetAttributes(entry);
			string name = Path.GetFileName(entry);
			return new SMEnumeratorFile {
				name = name,
				// joined as Windows paths are, whatever the runtime's own separator
				fullPath = _path.TrimEnd('\\', '/') + "\\" + name,
				isDirectory = (attributes & FileAttributes.Directory) != 0,
				isHidden = (attributes & FileAttributes.Hidden) != 0
			};
		}

		public void Close()
		{
			if (_entries != null) {
				_entries.Dispose();
				_entries = null;
			}
		}
	}
}
